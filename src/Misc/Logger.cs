/*
 * Holds small helpers for logging, locking and text matching. Logger formats each line and sends
 * it to Trace. TimedLock wraps Monitor so that a lock wait fails with an exception instead of
 * hanging. The rx class lets a string be tested against a pattern with == and keeps the match per
 * thread, so Pre, Post and D1 must be read on the same thread, after a true test and before the
 * next one.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lanralin.CoreClient
{
    /// <summary>
    /// Writes the library's log lines to the trace listeners, each with its time and level.
    /// </summary>
    public static class Logger
    {
        static void Write(string level, string format, object[] args)
        {
            // Formats only when arguments are given, so a message with no arguments is written as
            // it stands even if it contains braces.
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            // Uses local time; for example "14:03:07.125 WARN disk low".
            Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, level, msg));
        }

        public static void WriteInfo(string format, params object[] args) { Write("INFO", format, args); }
        public static void WriteWarning(string format, params object[] args) { Write("WARN", format, args); }
        public static void WriteError(string format, params object[] args) { Write("ERROR", format, args); }
        public static void WriteVerbose(string format, params object[] args) { Write("VERBOSE", format, args); }

        public static void WriteException(Exception e, string msg = null)
        {
            // The exception is formatted through its ToString, so the stack trace is included; the
            // message, if given, comes first followed by ": ".
            Write("ERROR", "{0}{1}", new object[] { msg == null ? "" : msg + ": ", e });
        }
    }

    /// <summary>
    /// A lock that gives up after a time instead of waiting forever: using (TimedLock.Lock(o)) { }.
    /// </summary>
    public struct TimedLock : IDisposable
    {
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        private readonly object m_Target;

        private TimedLock(object target)
        {
            m_Target = target;
        }

        public static TimedLock Lock(object o)
        {
            // Throws when the lock can't be taken within DefaultTimeout, before any TimedLock is
            // returned, so nothing needs disposing in that case.
            if (!Monitor.TryEnter(o, DefaultTimeout))
                throw new TimeoutException("TimedLock: timeout waiting for lock");
            return new TimedLock(o);
        }

        public void Dispose()
        {
            // Monitor.Exit must run on the thread that entered, which a using block on that thread
            // ensures.
            Monitor.Exit(m_Target);
        }
    }

    /// <summary>
    /// A regular expression used as s == (rx)@"pattern". A match is kept, per thread, for Pre (the
    /// text before it), Post (the text after it) and D1 (its first group).
    /// </summary>
    public sealed class rx
    {
        [ThreadStatic] private static Match t_Last;

        private readonly Regex m_Regex;

        private rx(string pattern)
        {
            m_Regex = new Regex(pattern);
        }

        public static explicit operator rx(string pattern)
        {
            return new rx(pattern);
        }

        /// <summary>
        /// A null string never matches. A failed match leaves the previous match in place, so Pre,
        /// Post and D1 still describe an earlier, successful test.
        /// </summary>
        public static bool operator ==(string s, rx r)
        {
            if (s == null)
                return false;
            Match m = r.m_Regex.Match(s);
            if (!m.Success)
                return false;
            t_Last = m;
            return true;
        }

        public static bool operator !=(string s, rx r)
        {
            return !(s == r);
        }

        public static string Pre
        {
            // "$`" and "$'" are the Regex substitutions for the text before and after the match.
            // For "abc123def" == (rx)@"\d+", Pre is "abc" and Post is "def".
            get { return t_Last.Result("$`"); }
        }

        public static string Post
        {
            get { return t_Last.Result("$'"); }
        }

        public static string D1
        {
            // With no first group in the pattern this is "", not an error.
            get { return t_Last.Groups[1].Value; }
        }

        public override bool Equals(object obj)
        {
            // Equality is by reference, and each cast builds a new rx with its own Regex.
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return m_Regex.GetHashCode();
        }
    }

    public static class RxExtensions
    {
        /// <summary>
        /// The static Regex methods are used, which keep recently used patterns in the library's
        /// cache.
        /// </summary>
        public static string RxReplace(this string s, string pattern, string replacement)
        {
            return Regex.Replace(s, pattern, replacement);
        }

        public static bool RxIsMatch(this string s, string pattern)
        {
            return Regex.IsMatch(s, pattern);
        }
    }
}
