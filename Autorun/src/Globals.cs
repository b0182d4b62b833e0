/*
 * Declares three enums for button modes, action modes and running states; members carry default
 * values counting up from zero.
 */
using System.Security.Principal;
using System.Windows;
using Autorun.Tool.Logging;

namespace Autorun
{
    public enum ButtonModes
    {
        Install,
        Launch,
        RepairRemove,
        Close
    }

    public enum ActionModes
    {
        Install,
        RepairRemove,
        Error
    }

    public enum RunningStates
    {
        Before,
        During,
        After
    }
}
