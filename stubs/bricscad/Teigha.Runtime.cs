// Stand-in for the host's Teigha.Runtime API (the drawing program can't be had here):
// only the types and members that the plug-in calls.
using System;

namespace Teigha.Runtime
{
    /// <summary>
    /// A class of the plug-in that the host creates and calls on load and on exit.
    /// </summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0
    }

    /// <summary>
    /// Marks a method that the host registers as a command under its global name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }
}
