// Stand-in for RhinoCommon's Rhino.Commands and Rhino.PlugIns (Rhino is a CAD host and is not rebuilt):
// the base classes a plug-in derives from. The host creates them and runs them through the internal
// entry points below, the way Rhino calls into a plug-in.

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }

    /// <summary>
    /// Only two codes in this stub; RhinoCommon's LoadReturnCode also has ErrorNoDialog.
    /// </summary>
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1 }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Rhino's load path: OnLoad once, with the message it leaves behind.</summary>
        internal LoadReturnCode Load(out string errorMessage)
        {
            string message = string.Empty;
            var code = OnLoad(ref message);
            errorMessage = message;
            return code;
        }
    }
}
