/*
 * Represents one control of a dynamic form as a tree node that ties its metadata, its Avalonia
 * control and the shared form runtime together, with parent and child links built through
 * AddChild. Visibility, enabled state and checked state come from metadata parameters evaluated by
 * the runtime. Editor access goes through delegates assigned by the builder, and values flow both
 * ways between the editor and the runtime's FormContext. The SkipUiSync flag marks writes the node
 * makes itself, so they are not echoed back. Hidden tab pages are removed from their TabControl
 * and later reinserted in the order of the parent's Children.
 */
using System;
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.VisualTree;
using Prisanix.Database;

namespace Prisanix.UI.Avalonia.Builder.Form;

/// <summary>گره یک کنترل فرم داینامیک در گراف بصری Avalonia.</summary>
/// <remarks>
/// هر گره متادیتای کنترل، کنترل بصری و محیط اجرای فرم را نگه می‌دارد
/// و مقدار ویرایشگر را با Context فرم همگام می‌کند.
/// </remarks>
public sealed class AvaloniaFormNode
{
    /// <summary>
    /// Kept in logical form order; FindTabInsertIndex relies on this order when it puts a hidden
    /// tab back.
    /// </summary>
    public IList<AvaloniaFormNode> Children { get; } = new List<AvaloniaFormNode>();
    public AvaloniaFormNode(ControlMetadata metadata, Control visual, AvaloniaFormRuntime runtime)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        Visual = visual ?? throw new ArgumentNullException(nameof(visual));
        Runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    }

    public ControlMetadata Metadata { get; }
    public Control Visual { get; }
    public AvaloniaFormRuntime Runtime { get; }
    /// <summary>
    /// Set by AddChild. SetTabPageVisible needs the parent's Visual to be a TabControl before it
    /// can add or remove a tab.
    /// </summary>
    public AvaloniaFormNode Parent { get; set; }
    public string BoundParamName { get; set; }
    /// <summary>
    /// The editor delegates are assigned from outside, and any of them may stay null; validation
    /// and sync steps that need a missing delegate are skipped.
    /// </summary>
    public Func<object> GetEditorValue { get; set; }
    public Action<object> SetEditorValue { get; set; }
    public Action<string> SetDisplayText { get; set; }
    public Func<bool> IsEmpty { get; set; }
    /// <summary>
    /// Raised while the node writes to the editor itself, so SyncEditorFromContext and
    /// PushEditorToContext return early instead of echoing the change.
    /// </summary>
    public bool SkipUiSync { get; set; }

    public void AddChild(AvaloniaFormNode child)
    {
        if (child is null) return;
        child.Parent = this;
        Children.Add(child);
    }

    public bool IsRequired()
    {
        // A field counts as required only when Required is an explicit parameter; its value may be
        // an expression the runtime evaluates.
        return Metadata.HaveParam(nameof(Metadata.Required))
               && DataConverter.ToBoolean(Runtime.GetValueOrRunExpression(Metadata.Required));
    }

    /// <summary>این کنترل می‌تواند از نظر خالی بودن ورودی بررسی شود.</summary>
    public bool IsValidationTarget()
    {
        return IsEmpty != null || GetEditorValue != null;
    }

    /// <summary>آیا مقدار ویرایشگر خالی است؟</summary>
    public bool IsEmptyValue()
    {
        if (IsEmpty != null) return IsEmpty();
        // A custom IsEmpty check takes precedence; with neither delegate set, the field is
        // reported as not empty.
        return GetEditorValue != null && AvaloniaFormRuntime.IsEmptyEditorValue(GetEditorValue);
    }

    public void ShowRequiredValidation()
    {
        FocusEditor();
        AvaloniaRequiredFieldValidation.Show(Visual);
    }

    /// <summary>فعال‌سازی تب والد (در صورت وجود) و تنظیم Focus به کنترل ورودی داخلی.</summary>
    public void FocusEditor()
    {
        if (Visual is null) return;

        // Selects only the nearest TabItem ancestor whose parent is a TabControl, so the editor
        // can be on screen before it takes focus.
        foreach (var ancestor in Visual.GetVisualAncestors())
        {
            if (ancestor is not TabItem tabItem) continue;
            if (tabItem.Parent is not TabControl tabControl) continue;

            tabControl.SelectedItem = tabItem;
            break;
        }

        FindFocusTarget(Visual)?.Focus();
    }

    private static Control FindFocusTarget(Control control)
    {
        if (control is null) return null;
        if (control.IsVisible && control.IsEnabled && control.Focusable)
            return control;

        // Only Panel children are searched, so editors nested in other container types are not
        // descended into.
        if (control is Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is null) continue;
                var found = FindFocusTarget(child);
                // Nested calls can return a fallback control that is visible but not focusable;
                // this check rejects it and moves on to the next child.
                if (found != null && found.Focusable) return found;
            }
        }

        // This fallback can return a control that is not focusable, and calling Focus on it then
        // has no effect.
        return control.IsVisible && control.IsEnabled ? control : null;
    }

    public void ApplyDynamicProperties()
    {
        if (Metadata.HaveParam("Visible"))
        {
            var visibleExpr = Metadata.GetParam<object>("Visible");
            var visible = DataConverter.ToBoolean(Runtime.GetValueOrRunExpression(visibleExpr));
            // A tab page is shown or hidden by adding it to or removing it from its TabControl's
            // Items, not by setting IsVisible.
            if (Visual is TabItem)
                SetTabPageVisible(visible);
            else
                Visual.IsVisible = visible;
        }

        if (Metadata.HaveParam(nameof(Metadata.Enabled)))
        {
            var hasEnabled = Metadata.HaveParam(nameof(Metadata.Enabled));
            var enabledExpr = hasEnabled
                ? Metadata.GetParam<object>(nameof(Metadata.Enabled))
                : this.Metadata.Enabled;

            var enabled = DataConverter.ToBoolean(Runtime.GetValueOrRunExpression(enabledExpr));
            // Read-only mode overrides the evaluated Enabled expression.
            Visual.IsEnabled = enabled && !Runtime.ReadOnly;
        }
        else if (Runtime.ReadOnly && ShouldDisableWhenReadOnly())
        {
            // With no Enabled parameter, read-only mode disables only non-container controls and
            // leaves the enabled state of everything else unchanged.
            Visual.IsEnabled = false;
        }

        if (Metadata.HaveParam("Checked") &&
            Visual is ToggleButton tb)
        {
            var checkedExpr = Metadata.GetParam<object>("Checked");
            // Suppresses the editor-to-context push that the checked change may trigger; the
            // finally block clears the flag even if evaluation throws.
            SkipUiSync = true;
            try
            {
                tb.IsChecked = DataConverter.ToBoolean(Runtime.GetValueOrRunExpression(checkedExpr));
            }
            finally
            {
                SkipUiSync = false;
            }
        }
    }
    
    /// <summary>
    ///     Decides whether the control should be disabled when the form-runtime
    ///     is in <see cref="AvaloniaFormRuntime.ReadOnly" /> mode.
    ///     Tab items, tab controls and container metadata (<see cref="TabPageMetadata" />,
    ///     <see cref="TabControlMetadata" />, <see cref="PanelMetadata" />,
    ///     <see cref="GroupBoxMetadata" />, <see cref="StackPanelMetadata" />,
    ///     <see cref="FlowPanelMetadata" />, <see cref="DocTablePartMetadata" />) are skipped;
    ///     all other controls are disabled.
    /// </summary>
    private bool ShouldDisableWhenReadOnly()
    {
        // Avalonia passes a disabled state down to all descendants, so disabling a container would
        // also disable every control inside it.
        if(Visual is TabItem || Visual is TabControl) return false;
        var m = Metadata;
        return m is not (TabPageMetadata or TabControlMetadata
            or PanelMetadata or GroupBoxMetadata
            or StackPanelMetadata or FlowPanelMetadata
            or DocTablePartMetadata);
    }

    /// <summary>
    ///     نمایش یا پنهان کردن تب (TabPage) با دستکاری مجموعه آیتم‌های TabControl.
    /// </summary>
    private void SetTabPageVisible(bool visible)
    {
        if (Visual is not TabItem tabItem) return;
        
        // If there is no TabControl parent, the method falls back to plain IsVisible.
        if (Parent?.Visual is not TabControl tabs)
        {
            tabItem.IsVisible = visible;
            return;
        }

        var inTab = IndexOfTabItem(tabs, tabItem) >= 0;
        if (!visible)
        {
            if (inTab == false)
                return;

            // Selection is read before the removal, so the removed tab can be replaced by the
            // first tab.
            var wasSelected = ReferenceEquals(tabs.SelectedItem, tabItem);
            tabs.Items.Remove(tabItem);
            if (wasSelected || tabs.SelectedItem == null)
                SelectFirstTab(tabs);
            return;
        }

        if (inTab == false)
        {
            // Example: the siblings are A, B and C and Items holds [A, C]. Reinserting B gives
            // logicalIndex 1. A (0) advances tabIndex to 1, and C (2) returns 1, so Items becomes
            // [A, B, C].
            var at = FindTabInsertIndex(tabs, tabItem);
            if (at >= 0 && at < tabs.Items.Count)
                tabs.Items.Insert(at, tabItem);
            else
                tabs.Items.Add(tabItem);
        }

        if (tabs.Items.Count == 1 || tabs.SelectedItem == null)
            tabs.SelectedItem = tabItem;

        (this.Visual.Tag as Action)?.Invoke();
    }

    private int FindTabInsertIndex(TabControl tabs, TabItem tabItem)
    {
        var siblings = Parent?.Children;
        if (siblings == null) return -1;

        var logicalIndex = -1;
        for (var i = 0; i < siblings.Count; i++)
            if (ReferenceEquals(siblings[i].Visual, tabItem))
            {
                logicalIndex = i;
                break;
            }

        if (logicalIndex < 0) return -1;

        var tabIndex = 0;
        foreach (var o in tabs.Items)
        {
            if (o is not TabItem other) continue;
            // A tab with no matching sibling node keeps -1, which is never greater than
            // logicalIndex, so it is counted as coming before the tab being inserted.
            var otherLogical = -1;
            for (var i = 0; i < siblings.Count; i++)
            {
                if (!ReferenceEquals(siblings[i].Visual, other)) continue;
                otherLogical = i;
                break;
            }

            if (otherLogical > logicalIndex)
                return tabIndex;
            tabIndex++;
        }

        // -1 means there is no later tab or no known position, and the caller then appends the
        // tab.
        return -1;
    }

    private static int IndexOfTabItem(TabControl tabs, TabItem tabItem)
    {
        for (var tabIndex = 0; tabIndex < tabs.Items.Count; tabIndex++)
            if (ReferenceEquals(tabs.Items[tabIndex], tabItem))
                return tabIndex;
        return -1;
    }

    private static void SelectFirstTab(TabControl tabs)
    {
        if (tabs.Items.Count == 0)
            return;

        tabs.SelectedIndex = 0;
        if (tabs.SelectedItem is not TabItem tab) return;

        var action = tab.Tag as Action;
        action?.Invoke();
    }

    /// <summary>مقدار Context را دوباره در ویرایشگر کنترل واکشی می‌کند.</summary>
    public void SyncEditorFromContext()
    {
        // There is nothing to do without a bound parameter or a setter, or while the node itself
        // is writing to the editor.
        if (string.IsNullOrEmpty(BoundParamName) || SetEditorValue == null || SkipUiSync)
            return;
        if (!Runtime.FormContext.HaveProperty(BoundParamName))
            return;

        var fromContext = Runtime.FormContext[BoundParamName].GetValue();
        // Skips the write when the values match after normalization, so the editor is not reset to
        // an equivalent value.
        if (GetEditorValue != null && EqualsNormalized(GetEditorValue(), fromContext))
            return;

        SkipUiSync = true;
        try
        {
            SetEditorValue(fromContext);
        }
        finally
        {
            SkipUiSync = false;
        }
    }

    private static bool EqualsNormalized(object a, object b)
    {
        // Example: the int 5 and the string "5" fail Equals but have the same string form, so they
        // count as equal; null and "" also count as equal.
        if (Equals(a, b)) return true;
        if (a is null || b is null)
            return string.IsNullOrEmpty(a?.ToString())
                   && string.IsNullOrEmpty(b?.ToString());
        return string.Equals(Convert.ToString(a), Convert.ToString(b), StringComparison.Ordinal);
    }

    /// <summary>مقدار ویرایشگر را به Context منتقل می‌کند.</summary>
    public void PushEditorToContext()
    {
        if (string.IsNullOrEmpty(BoundParamName) || GetEditorValue == null || SkipUiSync)
            return;
        // A runtime-wide switch that suppresses every push into the context.
        if (Runtime.SkipParamChanged)
            return;

        Runtime.FormContext[BoundParamName].SetValue(GetEditorValue());
    }
}
