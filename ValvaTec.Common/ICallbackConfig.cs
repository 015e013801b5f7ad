namespace ValvaTec.Common
{
  /// <summary>
  /// A config whose values are read by name when they are needed, so later changes show.
  /// </summary>
  public interface ICallbackConfig
  {
    object Get(string name, object defaultValue);
  }
}
