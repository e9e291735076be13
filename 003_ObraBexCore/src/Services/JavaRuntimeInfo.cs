namespace ObraBex.Core.Services;

/// <summary>
/// Thông tin về một cài đặt Java.
/// </summary>
/// <param name="ExecutablePath">Đường dẫn đầy đủ tới file thực thi Java.</param>
/// <param name="MajorVersion">Major version (8, 11, 17, 21, …).</param>
/// <param name="FullVersion">Full version string, ví dụ "21.0.3+9-LTS".</param>
/// <param name="Is64Bit">False nếu là 32-bit Java.</param>
/// <param name="IsManaged">True nếu là cài đặt được quản lý.</param>
public sealed record JavaRuntimeInfo(
    string ExecutablePath,
    int MajorVersion,
    string FullVersion,
    bool Is64Bit,
    bool IsManaged);
