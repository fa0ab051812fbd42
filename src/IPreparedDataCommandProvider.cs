/*
 * Hands out the prepared command for a DataCommandType, as PreparedDataCommands does.
 */
namespace QuareFen.LocalStorage
{
    internal interface IPreparedDataCommandProvider
    {
        DataCommand GetDataCommand(DataCommandType dataCommandType);
    }
}
