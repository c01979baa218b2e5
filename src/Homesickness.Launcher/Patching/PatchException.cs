/*
 * Signals an update failure with an optional Kind string; Transient is true only for "offline",
 * "missing" and "server".
 */
using System;

namespace Homesickness.Launcher.Patching
{
    internal sealed class PatchException : Exception
    {
        public PatchException(string message, Exception inner = null, string kind = null) : base(message, inner) { Kind = kind; }
        public bool Transient => Kind == "offline" || Kind == "missing" || Kind == "server";
        public string Kind { get; }
    }
}
