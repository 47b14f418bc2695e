namespace Nordetra.Video.Service.Interface
{
    /// <summary>
    /// The engine that encodes uploaded videos; its names are the values clients send.
    /// </summary>
    public enum TranscodingEngine
    {
        /// <summary>
        /// FFmpeg, which the worker runs (stubs/Worker.cs).
        /// </summary>
        FFmpeg
    }
}
