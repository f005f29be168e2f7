/*
 * Confirms a desktop deployment by posting the token, with the device OS fixed to WINDOWS, to
 * session/deployment/confirmdesktop, and logs the outcome. Any non-null response is returned
 * whatever its error code, so callers must check ErrorCode themselves.
 */
using Serilog;
using Tallatix.Kodo.Core.Infrastructure.Rest;
using Tallatix.Kodo.Core.Services.Enums;
using Tallatix.Kodo.Core.Services.Remote.Reguests;
using Tallatix.Kodo.Core.Services.Remote.Responses;

namespace Tallatix.Kodo.Core.Services.Remote
{
    public class DeploymentService : RestService
    {
        public DeploymentService(string server) : base(server)
        {
        }

        public RestResponseObject<DeploymentConfirmationResponse> ConfirmDeployment(string token)
        {
            var req = new DeploymentConfirmationRequest();
            req.Token = token;
            req.DeviceOs = "WINDOWS";
            Log.Information("Deployment confirmation values: Machine name: {name}, Device Id: {deviceId}", req.Name, req.DeviceId);

            var resp = Post<DeploymentConfirmationRequest, DeploymentConfirmationResponse>("session/deployment/confirmdesktop", req);
            if (resp != null)
            {
                if (resp.ErrorCode == KodoErrorCodes.OK)
                {
                    Log.Information("Deployment completed successfully. Workstation {name} is registered.", req.Name);
                    // The TSM node name and server address go only to the debug log.
                    Log.Debug("Node name: {name}, Tsm server: {address}", resp.Content.TsmNodeName, resp.Content.TsmServerAddress);
                }
                else
                {
                    Log.Error("Error code: {errorCode}, Error Details: {details}",
                        resp.ErrorCode, resp.Content.Details);
                }
                return resp;
            }
            else
            {
                // Only a missing response produces null.
                Log.Error("ConfirmDeployment return null response");
                return null;
            }
        }
    }
}
