/*
 * Follow-up step kinds; None is zero, the default of an unset field.
 */
namespace DiagramDesigner.AutoDesigner
{
  public enum NextStepEnum
  {
    None = 0,
    Refresh = 1,
    Register = 2,
    Login = 3,
  }
}
