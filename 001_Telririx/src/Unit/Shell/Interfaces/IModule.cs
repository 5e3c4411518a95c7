/*
 * Module contract started with an untyped target object and later ended.
 */
namespace Telririx.Unit.Shell.Interfaces
{
  public interface IModule
  {
      void Start(object target);

      void End();
  }
}
