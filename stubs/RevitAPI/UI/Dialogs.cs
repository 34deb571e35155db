// Stand-in for Revit's API (Autodesk.Revit.UI.TaskDialog): Revit is a host program and is not rebuilt here.
// A dialog prints to the host's log and answers with what the host queued (StandIn.Host.Answers),
// or with its default button.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// No window is shown. Show logs the text and returns the first of these that applies: a queued
    /// answer, the default button, the first command link, then Ok, Yes or Close if present. If
    /// none applies, it returns Cancel.
    /// </summary>
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public class TaskDialog
    {
        private readonly List<(TaskDialogCommandLinkId Id, string Text)> _links = new List<(TaskDialogCommandLinkId, string)>();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }
        public string Id { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links.Add((id, text));
        public void AddCommandLink(TaskDialogCommandLinkId id, string text, string supportingText) => _links.Add((id, text + (string.IsNullOrEmpty(supportingText) ? "" : " — " + supportingText)));
        public void EnableDoNotShowAgain(string id, bool enable, string text) { }
        /// <summary>
        /// Revit reports whether the user ticked the verification box; here it is always false.
        /// </summary>
        public bool WasVerificationChecked() => false;
        public void EnableMarqueeProgressBar() { }

        public TaskDialogResult Show()
        {
            StandIn.Host.Log("[TaskDialog] " + Title + ": " + string.Join(" | ", new[] { MainInstruction, MainContent, ExpandedContent }.Where(s => !string.IsNullOrEmpty(s)))
                + string.Concat(_links.Select(l => "\n  [" + l.Id + "] " + l.Text)));
            var queued = StandIn.Host.TakeAnswer();
            if (queued.HasValue) return queued.Value;
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            if (_links.Count > 0) return (TaskDialogResult)(int)_links[0].Id;
            if ((CommonButtons & TaskDialogCommonButtons.Ok) != 0) return TaskDialogResult.Ok;
            // For example, with nothing queued and no default set, Yes|No returns Yes here.
            if ((CommonButtons & TaskDialogCommonButtons.Yes) != 0) return TaskDialogResult.Yes;
            if ((CommonButtons & TaskDialogCommonButtons.Close) != 0) return TaskDialogResult.Close;
            return TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }
}
