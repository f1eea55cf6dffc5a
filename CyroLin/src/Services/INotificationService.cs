namespace CyroLin.Services;

/// <summary>System notifications; each platform registers its own.</summary>
public interface INotificationService
{
    void ShowNotification(string title, string message);
}
