/*
 * Lists states a module can report; Ok aliases Ready's value.
 */
namespace PelraRio.APIModels.Response.General;

public enum ModuleState
{
  Ready,
  ActionRequired,
  UpdateRequired,
  Unavailable,
  Disabled,
  UpdatedVersionAvailable,
  Available,
  UpgradedDatabase,
  Ok = Ready
}
