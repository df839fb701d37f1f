/*
 * Declares the callback signature for reporting a finished reader command or event.
 */
namespace LibSelravan
{
    public delegate void CommandCompletedEventHandler(SelravanCommandType commandType, object operationResult, object dataResult, string message);

}
