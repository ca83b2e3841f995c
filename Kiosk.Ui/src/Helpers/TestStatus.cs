/*
 * Six result values that a device test can be marked with.
 */
namespace Kiosk.Ui.Helpers
{
    public enum TestStatus { PASSED, FAILED, UNTESTED, INCOMPLETE, IGNORE, OPTIONAL }
}
