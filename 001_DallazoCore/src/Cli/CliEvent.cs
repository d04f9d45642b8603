using Dallazo.Core.Models;

namespace Dallazo.Core.Cli;

/// <summary>
/// Sesi proyek berhasil dimulai.
/// </summary>
/// <param name="SessionId">ID unik sesi yang baru dimulai.</param>
/// <param name="ProjectId">ID proyek yang dimuat.</param>
/// <param name="ProjectName">Nama proyek yang dimuat.</param>
/// <param name="WasAutoRegistered">
/// <c>true</c> bila proyek belum terdaftar dan didaftarkan otomatis.
/// </param>
public sealed record CliSessionStartedEvent(
    string SessionId,
    string ProjectId,
    string ProjectName,
    bool WasAutoRegistered) : CliEvent;

/// <summary>
/// <c>dallazo start</c> diminta sementara sesi proyek yang sama masih berjalan.
/// </summary>
/// <param name="SessionId">ID sesi yang sedang berjalan.</param>
/// <param name="ProjectId">ID proyek sesi yang berjalan.</param>
/// <param name="ProjectName">Nama proyek sesi yang berjalan.</param>
/// <param name="LaunchSourceLabel">Label sumber peluncuran (mis. "folder terdaftar").</param>
/// <param name="StartedAt">Waktu mulainya sesi yang sedang berjalan.</param>
public sealed record CliAlreadyRunningEvent(
    string SessionId,
    string ProjectId,
    string ProjectName,
    string LaunchSourceLabel,
    DateTimeOffset StartedAt) : CliEvent;

/// <summary>
/// Baris log dari stdout/stderr proses yang dijalankan. Stream-nya
/// menandai mana yang berasal dari output normal dan mana dari error.
/// </summary>
/// <param name="Stream">Sumber stream baris log (stdout atau stderr).</param>
/// <param name="Line">Isi baris log.</param>
public sealed record CliLogEvent(LogStream Stream, string Line) : CliEvent;

/// <summary>
/// Proses proyek telah keluar.
/// </summary>
/// <param name="ExitCode">Kode keluar proses, atau <c>null</c> bila tidak tersedia.</param>
public sealed record CliSessionExitedEvent(int? ExitCode) : CliEvent;

/// <summary>
/// Hasil <c>dallazo status</c> dalam bentuk peristiwa terstruktur sehingga
/// presentasi dapat memformat sendiri.
/// </summary>
/// <param name="ProjectId">ID proyek.</param>
/// <param name="ProjectName">Nama proyek.</param>
/// <param name="Directory">Folder kerja proyek.</param>
/// <param name="LaunchCommand">Perintah peluncuran aplikasi.</param>
/// <param name="IsRunning">Apakah sesi proyek sedang berjalan saat ini.</param>
/// <param name="CurrentSession">Sesi aktif; <c>null</c> bila tidak berjalan.</param>
/// <param name="LastSession">Sesi terakhir; <c>null</c> bila belum pernah dijalankan.</param>
public sealed record CliStatusEvent(
    string ProjectId,
    string ProjectName,
    string Directory,
    string LaunchCommand,
    bool IsRunning,
    CliCurrentSessionInfo? CurrentSession,
    CliLastSessionInfo? LastSession) : CliEvent;
