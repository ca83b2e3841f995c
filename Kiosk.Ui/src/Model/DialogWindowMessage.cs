/*
 * Two plain data classes: a named timeout, and a Type paired with an optional timeout record.
 */
using System;

namespace Kiosk.Ui.Model
{
    public class DialogTimeoutMessage
    {
        public int Timeout { get; set; }
        public string Name { get; set; }
    }
    public class DialogWindowMessage
    {
        public Type UserControlType { get; set; }
        public DialogTimeoutMessage DialogTimeout { get; set; }
    }
}
