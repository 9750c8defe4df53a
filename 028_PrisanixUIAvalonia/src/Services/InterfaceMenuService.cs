/*
 * Gets the interfaces assigned to the current user and merges their ribbon tabs. A later
 * interface's tab whose localized name matches an earlier interface's tab gives up its groups to
 * that earlier tab and is then removed from the later interface. Groups are matched by localized
 * name in the same way: a new group is appended, while a matching group receives the new group's
 * items.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Services
{
    public static class InterfaceMenuService
    {
        public static List<Interface> GetInterfacesForCurrentUser()
        {
            var interfaces = InterfaceAssignment.GetForCurrentUser();
            if (interfaces.Count == 0)
                return interfaces;

            // Starts at index 1 because the first interface is only ever a merge target.
            for (int i = 1; i < interfaces.Count; i++)
            {
                var topInterface = interfaces[i];
                // Removals wait until the loop over the tabs has finished, so the tab list is not
                // changed while it is being iterated.
                var removeItems = new List<InterfaceMenuItem>();
                foreach (var ribbon in topInterface.Ribbon.Items)
                {
                    for (int j = 0; j < i; j++)
                    {
                        var prevInterface = interfaces[j];
                        var prevItem = prevInterface.Ribbon.Items.FirstOrDefault(r =>
                            L.Text(r.Name) == L.Text(ribbon.Name));
                        if (prevItem == null)
                            continue;

                        removeItems.Add(ribbon);
                        foreach (var item in ribbon.Items)
                        {
                            var addItem = prevItem.Items.FirstOrDefault(g => L.Text(g.Name) == L.Text(item.Name));
                            if (addItem == null)
                            {
                                prevItem.ChildObjects.Add(item);
                                // The list is re-sorted only when some priority is non-zero, with
                                // the highest priority first. For example, priorities 0, 5, 0
                                // become 5, 0, 0, and the two zeros keep their relative order
                                // because OrderByDescending is stable.
                                if (prevItem.Items.Any(m => m.Priority != 0))
                                    prevItem.ChildObjects = prevItem.Items.OrderByDescending(m => m.Priority).Cast<Core.ParametrizedObject>().ToList();
                            }
                            else
                            {
                                // The items are appended to the existing group without checking
                                // names, so duplicates are possible.
                                foreach (var add in item.Items)
                                    addItem.ChildObjects.Add(add);

                                if (addItem.Items.Any(m => m.Priority != 0))
                                    addItem.ChildObjects = addItem.Items.OrderByDescending(m => m.Priority).Cast<Core.ParametrizedObject>().ToList();
                            }
                        }
                    }
                }

                foreach (var remove in removeItems)
                    topInterface.Ribbon.ChildObjects.Remove(remove);
            }

            return interfaces;
        }

        public static bool HasAnyMenus(IEnumerable<Interface> interfaces)
        {
            // A null argument gives false. Otherwise the result is true when any interface has at
            // least one ribbon, quick-access or operations item.
            return interfaces != null && interfaces.Any(i =>
                i.Ribbon.Items.Any() || i.QuickAccess.Items.Any() || i.Operations.Items.Any());
        }
    }
}
