namespace ObraBex.Core.Models;

/// <summary>What the launcher window does when the game starts.</summary>
public enum LauncherWindowBehaviour
{
    Minimise,
}
