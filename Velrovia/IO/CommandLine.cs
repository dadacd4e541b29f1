namespace Velrovia.IO {
    using System;

    /// <summary>
    /// The program's arguments: switches such as "/serveraddr" matched without regard to case,
    /// a switch's value being the argument after it.
    /// </summary>
    public class CommandLine {
        readonly string[] args;

        public CommandLine(string[] args) {
            this.args = args ?? new string[0];
        }

        int IndexOf(string arg) {
            for (int i = 0; i < args.Length; i++) {
                if (string.Equals(args[i], arg, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public bool HasArg(string arg) {
            return IndexOf(arg) >= 0;
        }

        /// <summary>
        /// The argument after the switch, or null when the switch is absent or last.
        /// </summary>
        public string GetArgValue(string arg) {
            int i = IndexOf(arg);
            if (i < 0 || i + 1 >= args.Length)
                return null;
            return args[i + 1];
        }
    }
}
