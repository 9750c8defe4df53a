using System.Collections.Generic;
using System.Linq;

namespace Prisanix.UI
{
    /// <summary>
    /// Признак действий, которые не должны исполняться на MobilePrisanix
    /// (работают с файлами/OpenFileDialog, и не имеют смысла на мобильных устройствах).
    /// </summary>
    public static class MobileFormDesktopActions
    {
        /// <summary>
        /// Действия, которые работают с файлом на диске ПК
        /// и неприменимы на мобильном клиенте.
        /// </summary>
        public static bool IsDesktopOnly(ActionMetadata action)
        {
            // Desktop-only actions are exactly these two types; other file-based action types have
            // to be added here to be skipped on mobile.
            return action is LoadExcelDataActionMetadata
                || action is CustomFormActionMetadata;
        }

        /// <summary>
        /// True, если в дереве действий есть десктопное действие — вызов такого
        /// события/обработчика форма пропускает.
        /// </summary>
        public static bool ShouldSkip(IEnumerable<ActionMetadata> actions)
        {
            // Checks nested actions as well as the top level, so a desktop action inside a list
            // still causes a skip; null or empty input gives false.
            return Flatten(actions).Any(IsDesktopOnly);
        }

        /// <summary>
        /// True, если контрол является кнопкой справки или одно из его событий
        /// содержит десктопное действие.
        /// </summary>
        public static bool ShouldSkipControl(ControlMetadata control)
        {
            // Help buttons are always skipped, before events are looked at, even when the control
            // has no events.
            if (control is HelpButtonMetadata)
                return true;
            // A null control or one without events is kept.
            if (control?.Events == null)
                return false;
            // A single event with a desktop action is enough to skip the whole control.
            foreach (ControlEventMetadata controlEvent in control.Events)
            {
                if (ShouldSkip(controlEvent.Actions))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Обходит действия вместе с вложенными в них действиями.
        /// </summary>
        private static IEnumerable<ActionMetadata> Flatten(IEnumerable<ActionMetadata> actions)
        {
            // Null lists are treated as empty and null entries are passed over, so broken metadata
            // does not throw here.
            foreach (ActionMetadata action in actions ?? Enumerable.Empty<ActionMetadata>())
            {
                if (action == null)
                    continue;

                // The parent is yielded before its children, so Any stops at a desktop container
                // without walking into it.
                yield return action;

                var actionList = action as ActionListMetadata;
                if (actionList != null)
                {
                    // Three container kinds are descended into; nested actions in any other action
                    // type are not checked.
                    foreach (ActionMetadata child in Flatten(actionList.Actions))
                        yield return child;
                }

                var selectDictionary = action as SelectDictionaryActionMetadata;
                if (selectDictionary != null)
                {
                    foreach (ActionMetadata child in Flatten(selectDictionary.Actions))
                        yield return child;
                }

                var serviceAction = action as ServiceActionMetadata;
                if (serviceAction != null)
                {
                    // Service actions expose no Actions property, so their nested actions are
                    // taken from their child objects.
                    foreach (ActionMetadata child in Flatten(serviceAction.GetChildren<ActionMetadata>()))
                        yield return child;
                }
            }
        }
    }
}
