using System;

namespace ValvaTec.Common
{
  public static class Log
  {
    /// <summary>
    /// The names match the updater's own Log.Level, which converts one to the other by name.
    /// </summary>
    [Flags]
    public enum Level
    {
      Error = 1,
      Warning = 2,
      Info = 4
    }

    public delegate void Handler(Level level, string context, string message);

    public static Level LogLevel { get; set; }
    public static Handler LogHandler { get; set; }

    /// <summary>
    /// Reads a comma-separated list of level names, such as "Error,Warning,Info"; unknown names
    /// are left out.
    /// </summary>
    public static Level LevelFromString(string levels)
    {
      Level result = 0;
      foreach(var name in (levels ?? "").Split(','))
      {
        Level level;
        if(Enum.TryParse(name.Trim(), out level)) result |= level;
      }
      return result;
    }

    public static void Info(string message, string context = "")
    {
      Write(Level.Info, context, message);
    }

    public static void Warning(Exception x)
    {
      Write(Level.Warning, x.TargetSite?.Name ?? "", x.Message);
    }

    private static void Write(Level level, string context, string message)
    {
      if((LogLevel & level) != 0) LogHandler?.Invoke(level, context, message);
    }
  }
}
