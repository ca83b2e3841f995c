/*
 * Data class with one settable Type property and no behavior.
 */
using System;

namespace Kiosk.Ui.Model
{
    public class AdministrativeMenuMessage
    {
        public Type UserControlType { get; set; }
    }
}
