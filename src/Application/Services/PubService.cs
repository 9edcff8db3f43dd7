/*
 * Abstract service base over EWebServiceBase that also carries the IPubService and IAppService
 * interfaces.
 */
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Application.Services
{
    public abstract class PubService : EWebServiceBase, IPubService, IAppService, ITransientDependency
    {
        protected PubService() : base()
        {
        }
    }
}
