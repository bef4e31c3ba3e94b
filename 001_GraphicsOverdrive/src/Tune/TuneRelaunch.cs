using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GraphicsOverdrive.Tune
{
    // A restart plan: the new start, the old process number, the token -- in a
    // form the platform can hand to the child without any inter-process
    // resource.  POSIX: bytes.  Windows: a command line and environment
    // additions and removals.
    public sealed class RelaunchPlan
    {
        /// <summary>
        /// Selects which half of the plan is filled; the other half keeps its empty defaults.
        /// </summary>
        public bool Windows;
        public int ParentPid;
        public string Token = "";

        // POSIX
        public byte[] PosixExe = new byte[0];
        /// <summary>
        /// These stay raw bytes because POSIX paths, arguments and environment need not be valid
        /// UTF-8 and must reach the child unchanged.
        /// </summary>
        public List<byte[]> PosixArgv = new List<byte[]>();
        public List<byte[]> PosixEnv = new List<byte[]>();

        // Windows
        public string WindowsExe = "";
        public string WindowsArguments = "";
        public List<KeyValuePair<string, string>> WindowsEnvironmentAdditions = new List<KeyValuePair<string, string>>();
        public List<string> WindowsEnvironmentRemovals = new List<string>();

        public string WorkingDirectory = "";

        public string Describe()
        {
            if (Windows)
                return "restart plan (Windows): " + WindowsExe + " " + WindowsArguments
                    + " + GO_TUNE_WAIT_PID=" + ParentPid + ", GO_TUNE_TOKEN=" + Token + " (inherited environment, "
                    + (WindowsEnvironmentAdditions.Count - 2) + " variable(s) put back as before the patcher, "
                    + WindowsEnvironmentRemovals.Count + " removed)";
            return "restart plan (POSIX): " + Encoding.UTF8.GetString(PosixExe) + " with "
                + PosixArgv.Count + " arguments and " + PosixEnv.Count + " environment variables"
                + " (original environment + GO_TUNE_WAIT_PID=" + ParentPid + ", GO_TUNE_TOKEN=" + Token + ")";
        }
    }

    // The pure part of restarting: argument and environment vectors of a
    // process, the new name/value pairs, and the Windows command line.
    public static class TuneRelaunch
    {
        // /proc/<pid>/cmdline and /environ: NUL-separated entries; a trailing
        // NUL does not create an empty entry.
        public static List<byte[]> SplitNulSeparated(byte[] block)
        {
            // "a\0b\0" gives [a, b], while "a\0\0b" gives [a, "", b], since only the final NUL is
            // swallowed. A null or empty block gives an empty list.
            List<byte[]> result = new List<byte[]>();
            if (block == null || block.Length == 0)
                return result;
            int start = 0;
            for (int i = 0; i < block.Length; i++)
            {
                if (block[i] != 0)
                    continue;
                result.Add(Slice(block, start, i - start));
                start = i + 1;
            }
            // A last entry without a closing NUL is still kept.
            if (start < block.Length)
                result.Add(Slice(block, start, block.Length - start));
            return result;
        }

        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }

        // original environment, without the protocol variables this
        // process itself received, then the two protocol variables with the
        // values Tune Native uses this restart.
        public static List<byte[]> BuildEnvironment(IList<byte[]> original, int parentPid, string token)
        {
            List<byte[]> result = new List<byte[]>();
            if (original != null)
                foreach (byte[] item in original)
                {
                    // All inherited protocol variables are dropped, including GO_TUNE_WAIT_EXE and
                    // GO_TUNE_WAIT_MAX, which are not added back here. Only the pid and the token
                    // are appended fresh.
                    if (IsOwnVariable(item))
                        continue;
                    result.Add(item);
                }
            result.Add(Encoding.UTF8.GetBytes(TuneProtocol.EnvWaitPid + "=" + parentPid.ToString(CultureInfo.InvariantCulture)));
            result.Add(Encoding.UTF8.GetBytes(TuneProtocol.EnvToken + "=" + token));
            return result;
        }

        private static readonly string[] OwnVariables = { TuneProtocol.EnvWaitPid, TuneProtocol.EnvToken, TuneProtocol.EnvWaitExe, TuneProtocol.EnvWaitMax };

        private static bool IsOwnVariable(byte[] item)
        {
            // An entry without '=' is kept as it is.
            int equal = Array.IndexOf(item, (byte)'=');
            if (equal < 0)
                return false;
            // Non-ASCII bytes decode to '?', so such a name can never equal one of the ASCII
            // protocol names.
            string name = Encoding.ASCII.GetString(item, 0, equal);
            foreach (string own in OwnVariables)
                if (string.Equals(name, own, StringComparison.Ordinal))
                    return true;
            return false;
        }

        // a path of a program that was replaced while it ran ends in
        // " (deleted)"; such a program cannot be started again by name.
        public static byte[] CleanExe(byte[] exe)
        {
            // The suffix is compared byte by byte, so a path that is not UTF-8 is handled as well.
            byte[] deleted = Encoding.ASCII.GetBytes(" (deleted)");
            // A path no longer than the suffix is returned unchanged. null becomes an empty array,
            // which BuildPosix rejects.
            if (exe == null || exe.Length <= deleted.Length)
                return exe ?? new byte[0];
            for (int i = 0; i < deleted.Length; i++)
                if (exe[exe.Length - deleted.Length + i] != deleted[i])
                    return exe;
            return Slice(exe, 0, exe.Length - deleted.Length);
        }

        public static RelaunchPlan BuildPosix(byte[] exe, byte[] cmdline, byte[] environ,
            int parentPid, string token, string workingDirectory)
        {
            // Cleaning comes first so the emptiness check applies to the path that is actually
            // started. argv[0] stays as the command line had it.
            exe = CleanExe(exe);
            if (exe.Length == 0)
                throw new InvalidOperationException("the program of this process is unknown (/proc/self/exe)");
            List<byte[]> argv = SplitNulSeparated(cmdline);
            if (argv.Count == 0)
                throw new InvalidOperationException("this process has no command line (/proc/self/cmdline is empty)");
            return new RelaunchPlan
            {
                Windows = false,
                ParentPid = parentPid,
                Token = token ?? "",
                PosixExe = exe,
                PosixArgv = argv,
                PosixEnv = BuildEnvironment(SplitNulSeparated(environ), parentPid, token),
                WorkingDirectory = workingDirectory ?? ""
            };
        }

        // ---- Windows: command line ----

        private static bool IsSpace(char c)
        {
            return c == ' ' || c == '\t';
        }

        // The program part of a command line as the OS tells it: a leading
        // quoted part in quotes, otherwise everything up to the first white
        // space; then a run of white space.  Used once, to recover the
        // arguments of this process (the OS only has the whole command line).
        public static string StripProgramPart(string commandLine)
        {
            if (string.IsNullOrEmpty(commandLine))
                return "";
            int i = 0;
            int n = commandLine.Length;
            while (i < n && IsSpace(commandLine[i])) i++;
            // The program part follows its own rule: backslashes are not escapes and the next
            // quote ends it. "\"C:\\G\\g.exe\"  -a b" gives "-a b", and an unclosed quote leaves
            // "".
            if (i < n && commandLine[i] == '"')
            {
                i++;
                while (i < n && commandLine[i] != '"') i++;
                if (i < n) i++;
            }
            else
            {
                while (i < n && !IsSpace(commandLine[i])) i++;
            }
            while (i < n && IsSpace(commandLine[i])) i++;
            // The rest is returned verbatim, so the arguments keep exactly the quoting they
            // arrived with.
            return commandLine.Substring(i);
        }

        // the Windows rules (CommandLineToArgvW): white space separates,
        // "-quotes group, 2n backslashes plus quote are n backslashes and a
        // grouping quote, 2n+1 backslashes plus quote are n backslashes and a
        // quote char, a pair of quotes inside a quoted part is a quote char
        public static List<string> SplitCommandLine(string commandLine)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(commandLine))
                return result;
            int i = 0;
            int n = commandLine.Length;
            while (i < n && IsSpace(commandLine[i])) i++;
            if (i >= n)
                return result;
            StringBuilder current = new StringBuilder();
            // The program part uses the same rule as StripProgramPart, so both agree on where the
            // arguments begin.
            if (commandLine[i] == '"')
            {
                i++;
                while (i < n && commandLine[i] != '"')
                    current.Append(commandLine[i++]);
                if (i < n) i++;
            }
            else
            {
                while (i < n && !IsSpace(commandLine[i]))
                    current.Append(commandLine[i++]);
            }
            result.Add(current.ToString());
            while (true)
            {
                // skip the white space before the next argument
                while (i < n && IsSpace(commandLine[i])) i++;
                if (i >= n)
                    break;
                current.Clear();
                bool inQuotes = false;
                while (i < n)
                {
                    char c = commandLine[i];
                    if (c == '\\')
                    {
                        int backslashes = 0;
                        while (i < n && commandLine[i] == '\\') { i++; backslashes++; }
                        // Only a run that ends at a quote is halved. After an even run the quote
                        // is left for the next step, which toggles quoting. Three backslashes and
                        // a quote give one backslash and a literal quote; four give two
                        // backslashes and open or close quoting.
                        if (i < n && commandLine[i] == '"')
                        {
                            current.Append('\\', backslashes / 2);
                            if (backslashes % 2 == 1)
                            {
                                current.Append('"');
                                i++;
                            }
                        }
                        else
                        {
                            // Backslashes not followed by a quote stay literal, so C:\dir\ keeps
                            // both of its backslashes.
                            current.Append('\\', backslashes);
                        }
                    }
                    else if (c == '"')
                    {
                        // Inside quotes, "" yields one quote char and quoting stays on.
                        if (inQuotes && i + 1 < n && commandLine[i + 1] == '"')
                        {
                            current.Append('"');
                            i += 2;
                        }
                        else
                        {
                            inQuotes = !inQuotes;
                            i++;
                        }
                    }
                    else if (!inQuotes && IsSpace(c))
                    {
                        // Unquoted white space ends the argument; the loop above skips the rest of
                        // it.
                        break;
                    }
                    else
                    {
                        current.Append(c);
                        i++;
                    }
                }
                // the last argument may be "" (an empty quoted part) -- keep it
                result.Add(current.ToString());
            }
            return result;
        }

        // the Microsoft writer: quote exactly when needed
        public static string QuoteArgument(string arg)
        {
            arg = arg ?? "";
            // An empty argument must be written as "" or it would vanish from the command line.
            if (arg.Length != 0 && arg.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return arg;
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            int i = 0;
            while (true)
            {
                int backslashes = 0;
                while (i < arg.Length && arg[i] == '\\') { i++; backslashes++; }
                if (i == arg.Length)
                {
                    // the closing quote follows: double the run
                    sb.Append('\\', backslashes * 2);
                    break;
                }
                if (arg[i] == '"')
                {
                    // the backslashes plus the escaped quote
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes elsewhere are written as they are.
                    sb.Append('\\', backslashes);
                    sb.Append(arg[i]);
                }
                i++;
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// An argument written by QuoteArgument reads back unchanged under SplitCommandLine's rules
        /// for arguments after the program part.
        /// </summary>
        public static string JoinArguments(IEnumerable<string> args)
        {
            List<string> quoted = new List<string>();
            foreach (string a in args)
                quoted.Add(QuoteArgument(a));
            return string.Join(" ", quoted.ToArray());
        }

        public static RelaunchPlan BuildWindows(string exe, string commandLine, int parentPid,
            string token, string workingDirectory, IEnumerable<KeyValuePair<string, string>> originals = null)
        {
            if (string.IsNullOrEmpty(exe))
                throw new InvalidOperationException("the program of this process is unknown");
            // WindowsArguments holds the rest of the command line exactly as received, not split
            // and quoted again.
            RelaunchPlan plan = new RelaunchPlan
            {
                Windows = true,
                ParentPid = parentPid,
                Token = token ?? "",
                WindowsExe = exe,
                WindowsArguments = StripProgramPart(commandLine),
                WorkingDirectory = workingDirectory ?? ""
            };
            // the variables the patcher changed go back to what they were
            if (originals != null)
                foreach (KeyValuePair<string, string> entry in originals)
                {
                    // Protocol names among the originals are skipped so the values appended below
                    // are the only ones for them.
                    if (string.IsNullOrEmpty(entry.Key) || Array.IndexOf(OwnVariables, entry.Key) >= 0)
                        continue;
                    // null marks a variable that did not exist before, so it is removed rather
                    // than set to empty.
                    if (entry.Value == null)
                        plan.WindowsEnvironmentRemovals.Add(entry.Key);
                    else
                        plan.WindowsEnvironmentAdditions.Add(new KeyValuePair<string, string>(entry.Key, entry.Value));
                }
            // These two must stay last, because Describe counts restored variables as Count - 2.
            plan.WindowsEnvironmentAdditions.Add(new KeyValuePair<string, string>(TuneProtocol.EnvWaitPid, parentPid.ToString(CultureInfo.InvariantCulture)));
            plan.WindowsEnvironmentAdditions.Add(new KeyValuePair<string, string>(TuneProtocol.EnvToken, token ?? ""));
            return plan;
        }
    }
}
