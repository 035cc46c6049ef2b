namespace Garvira.Launcher.Services;

/// <summary>
/// The download site kept failing and no transfer made progress for the stall limit; the
/// download stops and keeps what it has, so a later attempt resumes.
/// </summary>
public sealed class DownloadUnavailableException()
    : IOException("Сервер загрузки не отвечает.");
