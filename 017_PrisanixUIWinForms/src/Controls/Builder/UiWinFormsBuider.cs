/*
 * Turns form metadata into WinForms controls. CreateControl asks ControlsFactory for an adapter
 * for each metadata node and recurses into its children, placing them according to the parent's
 * layout kind. BuildForm runs the whole sequence for a standalone window: declared parameters, the
 * adapter tree, parameter processing, RaiseCreate, copying an initial context, the default button
 * and the icon. ShowTo builds the same tree but moves the form's content panel into an existing
 * control and disposes the form shell. ShowForm wraps BuildForm with the before-open check and
 * then shows the form either as a modal dialog or through the shared window manager.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Properties;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.Database;

namespace Prisanix.UI.WinForms.Controls.Builder
{
    public class UiWinFormsBuider
    {
        public static BaseControlAdapter ShowTo(FormMetadata formMetadata, Control control, FormContext context = null)
        {
            // Declared parameters are applied to the context before any adapter is created.
            var formContext = context ?? new FormContext(KApp.Context);
            BaseForm.ApplyDeclareParams(formMetadata, formContext);

            var b = CreateControl(formMetadata, formContext, null);
            // The form serves only as a shell: its Content panel is moved into the given control,
            // but only when the panel has children. The form is disposed when the using block
            // ends, and callers get the adapter tree back.
            using (var frm = (BaseForm) b.GetControl())
            {
                frm.Root = b;
                frm.ProcessParameters(b);
                var container = frm.Content;
                if (container.Controls.Count > 0)
                {
                    control.Controls.Add(container);
                    container.Visible = true;
                }

                // Exceptions from RaiseCreate are rethrown when an application context exists and
                // swallowed when KApp.Context is null.
                try
                {
                    b.RaiseCreate();
                }
                catch (Exception)
                {
                    if (KApp.Context != null) throw;
                }
                
            }
            return b;
        }

        public static void ShowForm<T>(string formName, BaseForm baseForm = null) where T : FormMetadata
        {
            ShowForm<T>(formName, null, baseForm);
        }

        /// <summary>
        /// Returns quietly when BuildForm gives null, which happens when RaiseCreate refuses. When
        /// RaiseBeforeOpen returns false, the built form is disposed without being shown.
        /// </summary>
        public static void ShowForm<T>(string formName, ExecutionContext initContext, BaseForm baseForm = null, bool isModal = false) where T : FormMetadata
        {
            var frm = BuildForm<T>(formName, initContext) as BaseForm;
            if (frm == null) return;

            if (frm.RaiseBeforeOpen(baseForm))
            {
                if (isModal)
                    frm.ShowDialog();
                else
                {
                    CommonWindowsManager.Instance.ShowForm(frm);
                }
            }
            else
                frm.Dispose();
        }

        public static Form BuildForm<T>(string formName, ExecutionContext initContext) where T : FormMetadata
        {
            // The first form of type T with exactly that name is used; if none is found,
            // PrisanixException is thrown.
            var m = KApp.Context.Metadata.Forms.FirstOrDefault(f => f is T && f.Name == formName);
            if (m != null)
            {
                return BuildForm(m, initContext);
            }
            else
            {
                throw new PrisanixException("Form '" + formName + "' does not found or method does not have UI");
            }
        }

        public static Form BuildForm(FormMetadata form, ExecutionContext initContext = null)
        {
            if (form == null)
                throw new ArgumentNullException("form");

            var formContext = new FormContext(KApp.Context);
            BaseForm.ApplyDeclareParams(form, formContext);
            var b = CreateControl(form, formContext, null);
            var frm = (BaseForm) b.GetControl();
            frm.ProcessParameters(b);
            // RaiseCreate runs only when an application context exists; if it returns false, the
            // form is disposed and null is returned.
            if (KApp.Context != null && !b.RaiseCreate())
            {
                frm.Dispose();
                return null;
            }

            // Initial values are copied into the form context after RaiseCreate, so they overwrite
            // any same-named value set during creation.
            if (initContext != null)
                foreach (var name in initContext.GetProperyNames())
                    formContext[name] = initContext[name];

            // The first IsDefault button found depth-first becomes the form's Enter-key button.
            var defBtn = GetDefaultButton(b);
            if (defBtn != null)
                frm.AcceptButton = (IButtonControl) defBtn.Control;

            if (!string.IsNullOrEmpty(form.Icon) && KApp.Context != null)
                try
                {
                    // A standard image of that name is tried first, then the named resource. The
                    // previous icon is disposed only after it has been replaced, and an
                    // ArgumentException, such as one from unreadable image data, leaves the old
                    // icon in place.
                    using (var img = ControlsHelper.GetStandardImage(form.Icon) ??
                                     Image.FromStream(KApp.Context.Resources.GetResourceAsStream(form.Icon)))
                    {
                        var oldIcon = frm.Icon;
                        frm.Icon = IconFromImage(img);
                        oldIcon.Dispose();
                    }
                }
                catch (ArgumentException)
                {
                }


            return frm;
        }

        /// <summary>
        /// Wraps the image as a single-entry ICO whose one image is stored as PNG data: a 6-byte
        /// header, one 16-byte directory entry, then the PNG bytes. A width or height of 256 or
        /// more is written as 0, since the format reads 0 as 256; an image 300 wide is therefore
        /// also written as 0.
        /// </summary>
        public static Icon IconFromImage(Image img)
        {
            var ms = new MemoryStream();
            // Header
            var bw = new BinaryWriter(ms);
            bw.Write((short) 0); // 0 : reserved
            bw.Write((short) 1); // 2 : 1=ico, 2=cur
            bw.Write((short) 1); // 4 : number of images
            // Image directory
            var w = img.Width;
            if (w >= 256) w = 0;
            bw.Write((byte) w); // 0 : width of image
            var h = img.Height;
            if (h >= 256) h = 0;
            bw.Write((byte) h); // 1 : height of image
            bw.Write((byte) 0); // 2 : number of colors in palette
            bw.Write((byte) 0); // 3 : reserved
            bw.Write((short) 0); // 4 : number of color planes
            bw.Write((short) 0); // 6 : bits per pixel
            // The size field sits at offset 14 and is unknown until the PNG has been written, so
            // its position is remembered and patched afterwards.
            var sizeHere = ms.Position;
            bw.Write(0); // 8 : image size
            // Image data starts right after this 4-byte offset field: 18 + 4 = 22, the end of the
            // header plus the entry.
            var start = (int) ms.Position + 4;
            bw.Write(start); // 12: offset of image data

            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The PNG length is the end position minus 22, and the stream is rewound so Icon reads
            // it from the start.
            var imageSize = (int) ms.Position - start;
            ms.Seek(sizeHere, SeekOrigin.Begin);
            bw.Write(imageSize);
            ms.Seek(0, SeekOrigin.Begin);

            return new Icon(ms);
        }

        /// <summary>
        /// Pre-order depth-first search: a default button on the adapter itself wins over any
        /// child, and earlier children win over later ones. Returns null when no button is marked.
        /// </summary>
        private static ButtonControlAdapter GetDefaultButton([NotNull] BaseControlAdapter adapter)
        {
            var btn = adapter as ButtonControlAdapter;
            if (btn != null && btn.Metadata.IsDefault)
                return btn;
            foreach (BaseControlAdapter child in adapter.Children)
            {
                btn = GetDefaultButton(child);
                if (btn != null)
                    return btn;
            }

            return null;
        }


        /// <summary>
        /// Returns null when the factory makes no adapter. Children are built only when there are
        /// any, the adapter's ProcessChildren allows it and its container is a Control; null child
        /// adapters are skipped.
        /// </summary>
        private static BaseControlAdapter CreateControl([NotNull] ControlMetadata metadata, [NotNull] FormContext context, BaseControlAdapter parent)
        {
            var adapter = ControlsFactory.CreateControl(metadata, context, parent);
            if (adapter != null)
            {
                var container = adapter.GetContainer() as Control;
                if (metadata.Children.Any() && adapter.ProcessChildren && container != null)
                {
                    // Stack and flow panels receive each child container through their own
                    // AddControl; the stack panel is also given the child's metadata.
                    if (metadata.Is<StackPanelMetadata>())
                        foreach (var childMetadata in metadata.Children)
                        {
                            var childAdapter = CreateControl(childMetadata, context, adapter);
                            if (childAdapter == null) continue;
                            adapter.Children.Add(childAdapter);
                            var childContainer = childAdapter.GetContainer() as Control;
                            if (childContainer != null)
                                ((StackPanelAdapter) adapter).AddControl(childContainer, childMetadata);
                        }
                    else if (metadata.Is<FlowPanelMetadata>())
                        foreach (var childMetadata in metadata.Children)
                        {
                            var childAdapter = CreateControl(childMetadata, context, adapter);
                            if (childAdapter == null) continue;
                            adapter.Children.Add(childAdapter);
                            var childContainer = childAdapter.GetContainer() as Control;
                            if (childContainer != null)
                                ((FlowPanelAdapter) adapter).AddControl(childContainer);
                        }
                    else if (metadata.Is<TabControlMetadata>() || metadata.Is<ButtonsPanelMetadata>())
                        foreach (var childMetadata in metadata.Children)
                        {
                            var childAdapter = CreateControl(childMetadata, context, adapter);
                            if (childAdapter == null) continue;
                            adapter.Children.Add(childAdapter);
                            var childContainer = childAdapter.GetContainer() as Control;
                            if (childContainer != null)
                            {
                                var tabControlAdapter = adapter as TabControlAdapter;
                                if (tabControlAdapter != null)
                                    tabControlAdapter.AddTabPage(childContainer);
                                else
                                    container.Controls.Add(childContainer);
                            }
                        }
                    else if (!metadata.Is<ToolBarMetadata>())
                    {
                        var tableLay = new TableLayoutPanel();
                        container.Controls.Add(tableLay);
                        tableLay.Dock = DockStyle.Fill;
                        // Set the number of Rows/Columns
                        tableLay.RowCount = metadata.Children.Max(m => m.Row + (m.RowSpan > 1 ? m.RowSpan - 1 : 0)) + 2;

                        // Every row and column starts at 100 percent, so tracks without a fixed
                        // size share the space equally.
                        for (var i = 0; i < tableLay.RowCount; i++)
                            tableLay.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                        tableLay.ColumnCount = metadata.Children.Max(m => m.Column + (m.ColSpan > 1 ? m.ColSpan - 1 : 0))
                                               + 2;
                        for (var i = 0; i < tableLay.ColumnCount; i++)
                            tableLay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                        foreach (var childMetadata in metadata.Children)
                        {
                            var childAdapter = CreateControl(childMetadata, context, adapter);
                            var childContainer = childAdapter?.GetContainer() as Control;
                            if (childContainer != null)
                            {
                                // Unlike the other layouts, a child is added to Children only when
                                // it has a Control container.
                                adapter.Children.Add(childAdapter);
                                tableLay.Controls.Add(childContainer, childMetadata.Column, childMetadata.Row);
                                if (childMetadata.ColSpan > 1)
                                    tableLay.SetColumnSpan(childContainer, childMetadata.ColSpan);

                                if (childMetadata.RowSpan > 1)
                                    tableLay.SetRowSpan(childContainer, childMetadata.RowSpan);

                                childContainer.Dock = DockStyle.Fill;

                                // A positive Width auto-sizes the whole column and gives the child
                                // a DPI-scaled width; once a column is auto-sized, later children
                                // without a width leave it that way. Height works the same way for
                                // rows.
                                if (childMetadata.Width > 0)
                                {
                                    tableLay.ColumnStyles[childMetadata.Column].SizeType = SizeType.AutoSize;
                                    childContainer.Width = DpiHelper.TranslateWidth(childMetadata.Width);
                                }
                                else if (tableLay.ColumnStyles[childMetadata.Column].SizeType != SizeType.AutoSize)
                                {
                                    tableLay.ColumnStyles[childMetadata.Column].SizeType = SizeType.Percent;
                                    tableLay.ColumnStyles[childMetadata.Column].Width = 100;
                                }

                                if (childMetadata.Height > 0)
                                {
                                    tableLay.RowStyles[childMetadata.Row].SizeType = SizeType.AutoSize;
                                    childContainer.Height = DpiHelper.TranslateHeight(childMetadata.Height);
                                }
                                else if (tableLay.RowStyles[childMetadata.Row].SizeType != SizeType.AutoSize)
                                {
                                    tableLay.RowStyles[childMetadata.Row].SizeType = SizeType.Percent;
                                    tableLay.RowStyles[childMetadata.Row].Height = 100;
                                }
                            }
                        }

                        // When more than one percent row remains, the last row style, which
                        // belongs to the spare row, is removed; the same is done for columns.
                        if (tableLay.RowStyles.Cast<RowStyle>().Count(r => r.SizeType == SizeType.Percent) > 1)
                            tableLay.RowStyles.RemoveAt(tableLay.RowStyles.Count - 1);

                        if (tableLay.ColumnStyles.Cast<ColumnStyle>().Count(c => c.SizeType == SizeType.Percent) > 1)
                            tableLay.ColumnStyles.RemoveAt(tableLay.ColumnStyles.Count - 1);
                    }
                }
            }

            return adapter;
        }
    }
}
