/*
 * Carries a user control's Type with untyped arguments for it.
 */
using System;

namespace Kiosk.Ui.Model
{
    public class DialogueWindowMessage
    {

        public DialogueWindowMessage() { }
        public Type UserControlType { get; set; }
        public object args { get; set; }
    }
}
