namespace Kiosk.Ui.Model
{
    //Message to reset the dialogue window timeout
    public class DialogueTimeoutMessage
    {
        public DialogueTimeoutMessage() { }

        /// <summary>
        /// No unit or range is enforced here, and zero is allowed.
        /// </summary>
        public int Timeout { get; set; }
        public string Name { get; set; }
    }
}
