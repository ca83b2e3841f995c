using System;

namespace DeviceService.Helpers
{
    /// <summary>
    /// One command to a serial device, run by SerialCommandRunner. The command raises
    /// CommandComplete itself once it has its answer, or false when none came.
    /// </summary>
    public interface iSerialCommand
    {
        event EventHandler<bool> CommandComplete;

        /// <summary>
        /// How long the runner waits for the answer.
        /// </summary>
        TimeSpan Timeout { get; }

        /// <summary>
        /// The bytes to write; empty for a command that only listens.
        /// </summary>
        byte[] GetCommand();

        /// <summary>
        /// Takes the bytes read, chunk by chunk; true once the answer is whole. Null means no
        /// answer came within Timeout.
        /// </summary>
        bool ProcessResponse(byte[] response);
    }
}
