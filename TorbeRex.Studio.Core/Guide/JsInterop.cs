namespace TorbeRex.Studio.Core.Guide;

/// <summary>The browser's JavaScript, when Studio runs in one.</summary>
public static class JsInterop
{
    /// <summary>True when running in the browser.</summary>
    public static bool Available => OperatingSystem.IsBrowser();
}
