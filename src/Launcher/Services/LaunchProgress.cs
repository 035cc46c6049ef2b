/*
 * Wraps a progress sink so every forwarded update carries an overall percent that never falls. An
 * explicit OverallPercent is used when present; otherwise known stage names map to fixed percents.
 * The result is capped at 99 until the "game window opened" stage allows 100.
 */
using Garvira.Desktop.Shared;
namespace Garvira.Launcher.Services;
public sealed class LaunchProgress(IProgress<OperationUpdate> destination) : IProgress<OperationUpdate> {
    private readonly object _gate = new(); private double _percent;
    /// <summary>
    /// An unknown stage with no percent keeps the last value, and NaN or infinite values are
    /// ignored. Example: a report at 45 arriving after 67 still forwards 67.
    /// </summary>
    public void Report(OperationUpdate update) { double percent; lock (_gate) { var value = update.OverallPercent ?? update.Stage switch { "Проверка актуальности игры" => 5, "Проверка стабильности исходников" => 8, "Проверка файлов актуальной игры" => 12, "Индексация ресурсов игры" => 16, "Сборка кода игры" => 24, "Подготовка ресурсов игры" => 45, "Проверка клиента и сервера" => 67, "Проверка запуска игры" => 77, "Установка проверенной сборки" => 84, "Проверка установленной сборки" => 90, "Подготовка клиента завершена" => 92, "Ожидание локального сервера" => 94, "Запуск клиента" => 97, "Ожидание окна игры" => 98, "Окно игры открыто" => 100, _ => _percent }; if (double.IsFinite(value)) _percent = Math.Max(_percent, Math.Clamp(value, 0, update.Stage == "Окно игры открыто" ? 100 : 99)); percent = _percent; } destination.Report(update with { OverallPercent = percent }); }
}
