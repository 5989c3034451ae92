/*
 * Callback type that ShoreTelClient uses to push connection status text.
 */
namespace ShoretelIntegration_Part.Integration
{
    internal delegate void UpdateStatusMessageDelegate(string msg);
}
