/*
 * Checks a deployment token's validity and reads the user name and server token from it.
 */
using System.IdentityModel.Tokens;

namespace Tallatix.Kodo.Core.Services.Domain
{
    public interface IDeploymentTokenProcessor
    {
        bool IsTokenValid();

        string GetUserNameFromToken();

        string GetKodoServerToken();
    }
}
