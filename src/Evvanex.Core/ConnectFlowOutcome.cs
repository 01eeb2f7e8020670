namespace Evvanex.Core;

// How a connect flow ended.
public enum ConnectFlowOutcome
{
    Connected,
    Failed,
    Cancelled,
}
