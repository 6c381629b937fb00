/*
 * Holds the download and upload speed texts, each starting at "0 B/s", and raises change notices
 * when they are set.
 */
namespace AltaDor.App.ViewModels;

public sealed class ConnectionViewModel : ObservableObject
{
    private string _downloadSpeed = "0 B/s";
    public string DownloadSpeed { get => _downloadSpeed; set => SetProperty(ref _downloadSpeed, value); }

    private string _uploadSpeed = "0 B/s";
    public string UploadSpeed { get => _uploadSpeed; set => SetProperty(ref _uploadSpeed, value); }
}
