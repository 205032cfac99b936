namespace Evritra.Vantage.RpcCommon
{
    /// <summary>
    /// A client's answer to a progress report or heartbeat.
    /// </summary>
    public enum RpcCallbackResult
    {
        Continue = 0,
        Cancel
    }

    public delegate RpcCallbackResult HeartBeatCallBack();
}
