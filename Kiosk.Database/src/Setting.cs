/*
 * Holds one named setting as a string value with a flag and modification time.
 */
using System;

namespace Kiosk.Database
{
    public class Setting
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public bool LocalOnly { get; set; }

        public DateTime LastModified { get; set; }
    }
}
