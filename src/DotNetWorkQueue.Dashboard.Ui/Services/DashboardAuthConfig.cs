namespace DotNetWorkQueue.Dashboard.Ui.Services;

/// <summary>
/// The optional login, bound from the DashboardAuth section; it is on only when both the user name
/// and the password are set.
/// </summary>
public class DashboardAuthConfig
{
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool IsEnabled => !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
}
