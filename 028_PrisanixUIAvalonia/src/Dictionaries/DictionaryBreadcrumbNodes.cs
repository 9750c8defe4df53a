/*
 * Builds breadcrumb entries from DictionaryGroupNode objects. Each entry copies the node's name
 * and flags when it is constructed. A parent entry creates one child entry for each of the node's
 * children, and all of them share the same navigate command, which takes the target node as its
 * parameter.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Breadcrumb child entry (sibling group).</summary>
public sealed class DictionaryBreadcrumbChildItem
{
    public DictionaryBreadcrumbChildItem(DictionaryGroupNode node, IRelayCommand<DictionaryGroupNode> navigateCommand)
    {
        Node = node;
        // A null node gives an empty title.
        Title = node?.Name ?? string.Empty;
        NavigateCommand = navigateCommand;
    }

    public DictionaryGroupNode Node { get; }

    public string Title { get; }

    public IRelayCommand<DictionaryGroupNode> NavigateCommand { get; }
}

/// <summary>Breadcrumb entry with optional sibling list.</summary>
public sealed class DictionaryBreadcrumbItem
{
    public ObservableCollection<DictionaryBreadcrumbChildItem> Children { get; } = new();

    public DictionaryBreadcrumbItem(DictionaryGroupNode node, IRelayCommand<DictionaryGroupNode> navigateCommand)
    {
        Node = node;
        Title = node?.Name ?? string.Empty;
        IsRoot = node?.IsRoot ?? false;
        // With a null node the lifted comparison is false, so no children are added.
        HasChildren = node?.Children.Count > 0;
        NavigateCommand = navigateCommand;

        if (HasChildren)
        {
            // Children are copied once here. Later changes to node.Children are not reflected.
            foreach (DictionaryGroupNode child in node!.Children)
            {
                Children.Add(new DictionaryBreadcrumbChildItem(child, navigateCommand));
            }
        }
    }

    public DictionaryGroupNode Node { get; }

    public string Title { get; }

    public bool IsRoot { get; }

    public bool HasChildren { get; }

    public IRelayCommand<DictionaryGroupNode> NavigateCommand { get; }
}
