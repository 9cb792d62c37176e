/*
 * Holds the prompt text for an information dialog and raises a change notification through
 * SetProperty whenever that text is replaced.
 */
using ClientCoreEx.Configuration;

namespace ClientCoreEx.Dialog
{
    public class InformationDialogViewModel : NotifyPropertyChangedEx
    {
        private string promptText;
        public InformationDialogViewModel()
        {
        }

        public string PromptText { get => promptText; set => SetProperty(ref promptText, value); }
    }
}
