/*
 * Holds an empty Definition class and the parameterless OneMinuteDelegate type.
 */
namespace TMService
{
  class Definition
  {
  }
}
namespace TMService
{
  public delegate void OneMinuteDelegate();
}
