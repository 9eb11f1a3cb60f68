/*
 * Records describe a tariff plan, its usage, its billing and trial periods, and the combined
 * subscription state. SubscriptionPolicy reads that state and returns the first reason a cloud
 * upload is refused, or null when it is allowed. TimelineRange keeps a time span inside a media
 * length.
 */
namespace RalvaRel.Core.Models;

/// <summary>Определение тарифного плана для отображения и проверки ограничений.</summary>
public sealed record RalvaRelSubscriptionPlan(
    string Id,
    string Name,
    int MonthlyPriceKopecks,
    bool PriceFrom,
    string Description,
    bool CloudUpload,
    int? VideoLimit,
    long? StorageLimitBytes,
    int? RetentionDays,
    bool Timecodes,
    bool IsCustom,
    bool IsConfigured,
    bool Highlighted,
    IReadOnlyList<string> Features);

/// <summary>
/// Занятый и зарезервированный объём облачной библиотеки, а также остаток по тарифу.
/// </summary>
public sealed record RalvaRelPlanUsage(
    int VideosUsed,
    int VideosReserved,
    long StorageUsedBytes,
    long StorageReservedBytes,
    int? VideosRemaining,
    long? StorageRemainingBytes);

public sealed record RalvaRelSubscriptionPeriod(DateTimeOffset? EndsAt);

public sealed record RalvaRelSubscriptionState(
    RalvaRelSubscriptionPlan Plan,
    RalvaRelPlanUsage Usage,
    RalvaRelSubscriptionPeriod Billing = null,
    RalvaRelSubscriptionPeriod Trial = null);

/// <summary>Единый источник причин отказа при загрузке и публикации.</summary>
public static class SubscriptionPolicy
{
    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only one reason is returned,
    /// e.g. a plan without cloud upload never reaches the limit checks.
    /// </summary>
    public static string GetUploadRestriction(
        RalvaRelSubscriptionState subscription,
        long? fileSize = null,
        bool includesTimecodes = false)
    {
        if (subscription is null)
            return "Не удалось получить сведения о тарифе. Проверьте подключение к RalvaRel и повторите.";
        var plan = subscription.Plan;
        if (!plan.CloudUpload)
            return $"Облачная загрузка не входит в тариф «{plan.Name}». Локальное сохранение MP4 доступно без ограничений.";
        if (!plan.IsConfigured)
            return "Индивидуальные лимиты тарифа ещё не настроены. Облачная загрузка временно недоступна.";
        // A plan with a video limit but a null VideosRemaining counts as zero remaining and is
        // refused.
        if (plan.VideoLimit.HasValue && subscription.Usage.VideosRemaining.GetValueOrDefault() <= 0)
            return $"Лимит видео тарифа «{plan.Name}» исчерпан. Удалите ненужное видео или выберите другой тариф.";
        // The space check is skipped when fileSize is not given. With 100 MB remaining, a 150 MB
        // file is refused, while a file of exactly 100 MB passes.
        if (fileSize.HasValue && plan.StorageLimitBytes.HasValue
            && subscription.Usage.StorageRemainingBytes.GetValueOrDefault() < fileSize.Value)
            return $"В облачном хранилище тарифа «{plan.Name}» недостаточно места для этого видео.";
        if (includesTimecodes && !plan.Timecodes)
            return "Метки важных моментов доступны на тарифе «Основной» и выше. Удалите метки перед публикацией или измените тариф.";
        return null;
    }
}

public sealed record TimelineRange(TimeSpan Start, TimeSpan End)
{
    public TimeSpan Duration => End - Start;

    public TimelineRange Normalize(TimeSpan mediaDuration)
    {
        var start = Start;
        var end = End;
        // Swapping before clamping keeps start no later than end. For (10s, -2s) on 5s media, the
        // swap gives (-2s, 10s) and clamping gives (0, 5s).
        if (end < start) (start, end) = (end, start);
        start = start < TimeSpan.Zero ? TimeSpan.Zero : start > mediaDuration ? mediaDuration : start;
        end = end < TimeSpan.Zero ? TimeSpan.Zero : end > mediaDuration ? mediaDuration : end;
        return new TimelineRange(start, end);
    }
}
