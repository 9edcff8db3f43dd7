/*
 * String-keyed bag of arguments, such as a connection string name or DbContext types, that is
 * handed to connection string resolvers.
 */
using System.Collections.Generic;

namespace BribeVik.Framework.Domain.Uow
{
    public class ConnectionStringResolveArgs : Dictionary<string, object>
    {

    }
}
