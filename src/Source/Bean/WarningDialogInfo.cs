/*
 * Holds a dialog's button action, title and message_lang text. The parameterless constructor
 * leaves all three as empty strings rather than null.
 */
using System;

namespace Rennevex.Launcher.Source.Bean
{
    [Serializable]
    class WarningDialogInfo
    {
        public string buttonAction = "";
        public string title = "";
        public string message_lang = "";
        public WarningDialogInfo()
        {
        }

        public WarningDialogInfo(string buttonAction, string title,string message_lang)
        {
            this.buttonAction = buttonAction;
            this.title = title;
            this.message_lang = message_lang;
        }
    }
}
