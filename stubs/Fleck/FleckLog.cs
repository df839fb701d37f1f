// Stand-in for the Fleck WebSocket package, which NuGet does not serve here: only the members
// that LibSelravan calls, handing the real work to WebSocketSharp-netstandard.
namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// The level is handed to the websocket-sharp server when it starts.
    /// </summary>
    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;
    }
}
