namespace ObraBex.Core.Models;

/// <summary>Where a play or repair run has got to.</summary>
public enum PlayState
{
    Checking,
    Installing,
    Verifying,
    Launching,
    Playing,
}
