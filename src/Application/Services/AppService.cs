/*
 * Abstract base joining EWebServiceBase with IAppService and ITransientDependency for derived
 * services.
 */
using BribeVik.Framework.Dependency;

namespace BribeVik.Framework.Application.Services
{
    public abstract class AppService : EWebServiceBase, IAppService, ITransientDependency
    {
        protected AppService() : base() { }
    }
}
