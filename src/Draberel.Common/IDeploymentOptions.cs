/*
 * Settable environment, region and tenant strings describing a deployment.
 */
namespace Draberel.Common
{
    public interface IDeploymentOptions
    {
        string Environment { get; set; }
        
        string Region { get; set; }
        
        string Tenant { get; set; }
    }
}
