/*
 * Binds a WinForms drop-down list to the form property named by ValueProperty. The constructor
 * fills the list from a dictionary query, a metadata domain, the serial ports or metadata child
 * items, and whether _dictList is null picks the branch both handlers take. With _dictList set,
 * the stored value is the selected Item's integer Code. Otherwise it is a child item's Value or
 * Name, or the control text. SelectedIndexChanged writes the choice to the property, and
 * PropertyChanged writes the property back to the control.
 */
using System;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Query;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Localization;
using System.Linq;
using System.Collections.Generic;
using System.IO.Ports;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class ComboBoxAdapter : ControlAdapter<ComboBoxMetadata, System.Windows.Forms.ComboBox>
    {
        /// <summary>
        /// Same text as the "Items" case in the PropertyChanged switch, which rebinds DataSource to
        /// a list of strings.
        /// </summary>
        public const string ItemsProperty = "Items";

        /// <summary>
        /// Если элементы в выпадающий список загружается из словаря/домена и т.п., то список элементов сохраняется в этой переменной
        /// </summary>
        private readonly List<Item> _dictList;

        /// <summary>
        /// Equality and hash use only Code, so _dictList.IndexOf finds an entry by its code
        /// whatever its Name.
        /// </summary>
        class Item
        {
          public int Code { get; set; }
          public string Name { get; set; }

          public override bool Equals(object obj)
          {
              return (obj as Item)?.Code == Code;
          }

          public override int GetHashCode()
          {
              return Code;
          }
        };

        public ComboBoxAdapter(ComboBoxMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new System.Windows.Forms.ComboBox(), context, parent)
        {
          Control.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;

          // Dictionary and domain loading need the application context; without it _dictList stays
          // null at this point.
          if (KApp.Context != null)
          {
              if (!string.IsNullOrEmpty(metadata.DictionaryName))
              {
                  // Each row needs an int Code and a string Name column, or the casts throw.
                  _dictList = KApp.Context.Repository.ExecuteQuery(new DictCodeNameTemplate(metadata.DictionaryName, KApp.Context))
                      .AsEnumerable().Select(r => new Item { Code = (int)r["Code"], Name = (string)r["Name"] }).ToList();
              }
              else if (!string.IsNullOrEmpty(metadata.DomainName))
              {
                  var domain = KApp.Context.Metadata.Domains.FirstOrDefault(d => d.ObjectName == metadata.DomainName);
                  // An unknown domain name throws instead of yielding an empty list.
                  if (domain == null)
                      throw new ApplicationException($"Domain '{metadata.DomainName}' not found");
                  _dictList = domain.Values.Select(v => new Item { Code = v.Code, Name = LocalHelper.LocalizeText(v.Name) }).ToList();
              }
          }

            // Runs after the dictionary and domain branches, so a port list replaces any list
            // loaded there.
            if (this.Metadata.IsComPorstList)
            {
                string[] ports = SerialPort.GetPortNames();
                if (ports.Length == 0)
                {
                    // With no ports found, the list offers COM1 to COM256, each with Code equal to
                    // its number.
                    _dictList = Enumerable.Range(1, 256).Select(i => new Item { Name = "COM" + i, Code = i }).ToList();
                }
                else
                {
                    // Names sort as strings, so COM10 comes before COM3, and each code is the
                    // number after "COM" (10 and 3). A remainder that is not an integer makes
                    // Int32.Parse throw.
                    _dictList = ports.OrderBy(p => p).Select(c => new Item { Code = Int32.Parse(c.Replace("COM", "")), Name = c }).ToList();
                }
            }
            
            if (_dictList != null)
          {
            // Whole Item objects go into Items; Name is displayed, and SelectedItem is later cast
            // back to Item to read Code.
            Control.Items.AddRange(_dictList.Select(i => (object)i).ToArray());
            Control.DisplayMember = "Name";
            Control.ValueMember = "Code";
          }

          if (metadata.ChildItems.Any())
          {
            // Child items are bound as DataSource after any _dictList items were added.
            Control.DataSource = metadata.ChildItems.ToList();
            Control.DisplayMember = "Name";
            Control.ValueMember = ValueProperty;
          }

          Control.SelectedIndexChanged += (s, e) =>
          {
              // Nothing is written back while denied or read-only. ProcessPermissions sets
              // PermissionDisabled before clearing SelectedIndex, so that reset is ignored here.
              if (PermissionDisabled || PermissionReadOnly)
                  return;

              if (_dictList != null)
              {
                  // A SelectedIndex of -1 leaves SelectedItem null, and then nothing is
                  // written back.
                  if (Control.SelectedItem == null)
                      return;
                  var value = ((Item) Control.SelectedItem).Code;
                  SetPropertyValue(ValueProperty, () => value);
              }
              else
              {
                  object selectedObj = Control.SelectedItem;
                  if (selectedObj is ComboBoxItemMetadata item)
                  {
                      // A child item without a Value stores its Name.
                      SetPropertyValue(ValueProperty, () => item.Value ?? item.Name);
                  }
                  else
                  {
                      // Items bound through the "Items" property are plain strings, so the shown
                      // text is stored.
                      string value = Control.Text;
                      SetPropertyValue(ValueProperty, () => value);
                  }
              }
          };

          PropertyChanged += (p, v) =>
          {
              switch (p)
              {
                // The value must be an IEnumerable<string>, or the cast throws.
                case "Items": //DataSource у ListControl c Items
                  // допустимо только присвоение списков поддерживаемых контролом DataSource, такие как IList, IListSource, IDataReader
                  // так что List<string> оборачивается в List
                  Control.DataSource = ((IEnumerable<string>) v).ToList();
                  break;

                case ValueProperty:
                  if (_dictList != null)
                  {
                    // If no code matches, IndexOf(null) gives -1 and the selection clears.
                    // Convert.ToInt32 turns null into 0, so null selects an item with Code 0 if
                    // one exists.
                    Control.SelectedIndex = _dictList.IndexOf(_dictList.FirstOrDefault(i => i.Code == Convert.ToInt32(v)));
                  }
                  else
                  {
                    if (metadata.ChildItems.Any())
                    {
                      // Matches against Value or Name, the same two fields the write-back uses.
                      var item = metadata.ChildItems.FirstOrDefault(i => i.Value == v?.ToString() || i.Name == v?.ToString());
                      // The assignment is queued with BeginInvoke; before the handle exists, it
                      // waits for HandleCreated.
                      if (Control.IsHandleCreated)
                      {
                        Control.BeginInvoke(new Action(() => Control.SelectedItem = item));
                      }
                      else
                      {
                        Control.HandleCreated += (sender, e) => Control.BeginInvoke(new Action(() => Control.BeginInvoke(new Action(() => Control.SelectedItem = item))));
                      }                  
                    }
                    else
                      if (v == null)
                        Control.SelectedIndex = -1;
                      else
                        Control.SelectedItem = v as string ?? String.Empty;
                  }
                  break;

                default:
                  // Other property names return false; handled ones reach return true.
                  return false;
              }

              return true;
          };
        }

        public override bool IsEmpty()
        {
            return Control.SelectedIndex < 0;
        }

        /// <summary>
        /// Denied clears the selection and disables the control; read-only only disables it and
        /// keeps the value.
        /// </summary>
        public override void ProcessPermissions()
        {
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);
            if (PermissionDisabled)
            {
                Control.SelectedIndex = -1;
                Control.Enabled = false;
            }
            if (PermissionReadOnly)
            {
                Control.Enabled = false;
            }
        }
    }
}
