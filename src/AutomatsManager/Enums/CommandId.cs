/*
 * Names the command that backup messages carry in their cmd field.
 */
namespace AutomatsManager.Enums {
    public static class CommandId {
        public const string SetBackup = "SetBackup";
    }
}
