/*
 * A queue's feature flags from GetQueueFeaturesAsync; false when the JSON omits one.
 */
namespace DotNetWorkQueue.Dashboard.Ui.Models;

public class QueueFeaturesResponse
{
    public bool EnableDelayedProcessing { get; set; }
}
