/*
 * Exposes the DBFunction list that CreateDbFunctions runs in order.
 */
using ApplicationCore.Common.Data;

namespace ApplicationCore.Common.Interfaces
{
    public interface IDBFunctions
    {
        List<DBFunction> list { get; }
    }
}
