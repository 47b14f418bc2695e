using System;

namespace Pulse
{
    /// <summary>
    /// The rights on a stream. A demand is met when the caller holds any right it names.
    /// </summary>
    [Flags]
    public enum AccessLevel
    {
        None = 0,
        Browse = 1,
        View = 2,
        Get = 4,
        List = 8,
        GetMessages = 16,
        GetFeedFiles = 32,
        FullView = 64,
        ReadExempted = 128,
        Subscribe = 256,
        Post = 512,
        Add = 1024,
        Create = 2048,
        Update = 4096,
        Change = 8192,
        Read = Browse | View | Get | List | GetMessages | GetFeedFiles,
        Reader = Read,
        Guest = Browse | View,
        Write = Post | Add | Create,
        ReadPostLikeAndSubscribe = Read | Post | Subscribe,
        Author = Read | Write | Subscribe,
        FullControl = Read | FullView | ReadExempted | Subscribe | Write | Update | Change
    }
}
