/*
 * Keeps a list of countdown timers and stores it as indented JSON, by default under the user's
 * application-data folder. A timer is running while its EndsAtUtc is set and stopped while it is
 * null. Every edit builds a new list and hands it to Commit, which saves it, restores the old list
 * if saving fails, and raises Changed. The clock comes from the injected delegate, so tests can
 * supply a fixed time. CompleteDue is polled to stop timers that have run out, and the constructor
 * loads and cleans the stored file first.
 */
using System.Text.Json;
using RalvaRel.Core.Models;

namespace RalvaRel.Core.Services;

public sealed class ReplayTimerService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Replaced as a whole on every change, never edited in place, so Commit can roll back by
    /// putting the previous reference back.
    /// </summary>
    private List<ReplayTimer> _timers = [];
    public ReplayTimerService(string? path = null, Func<DateTimeOffset>? now = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalvaRel", "timers.json");
        _now = now ?? (() => DateTimeOffset.UtcNow);
        Load();
    }
    public event EventHandler? Changed;
    public IReadOnlyList<ReplayTimer> Timers => _timers.AsReadOnly();
    public int ActiveCount => _timers.Count(timer => timer.EndsAtUtc is not null);
    /// <summary>
    /// For a running timer this is the end time minus now, clamped at zero. A timer that ended 15
    /// seconds ago gives zero, not a negative span. A stopped timer reports its full duration.
    /// </summary>
    public TimeSpan Remaining(ReplayTimer timer) => timer.EndsAtUtc is { } endsAt ? TimeSpan.FromTicks(Math.Max(0, (endsAt - _now()).Ticks)) : TimeSpan.FromSeconds(timer.DurationSeconds);
    public ReplayTimer Create(string name, int durationSeconds, string soundId, bool start)
    {
        // With start set, the end time is now plus the duration, so 90 seconds created at 12:00:00
        // ends at 12:01:30. The name is normalized but the sound id is stored as given once it
        // passes Validate.
        Validate(durationSeconds, soundId); var timer=new ReplayTimer(Guid.NewGuid(),NormalizeName(name),durationSeconds,soundId,start?_now().AddSeconds(durationSeconds):null);Commit([.._timers,timer]);return timer;
    }
    public void Update(Guid id,string name,int durationSeconds,string soundId)
    {
        // A running timer restarts with the new duration counted from now. A stopped timer stays
        // stopped. Find throws InvalidOperationException when the id is gone.
        Validate(durationSeconds, soundId); var current=Find(id);var replacement=current with {Name=NormalizeName(name),DurationSeconds=durationSeconds,SoundId=soundId,EndsAtUtc=current.EndsAtUtc is null?null:_now().AddSeconds(durationSeconds)};Commit(_timers.Select(timer=>timer.Id==id?replacement:timer).ToList());
    }
    /// <summary>
    /// Starting a timer that is already running restarts it from its full duration.
    /// </summary>
    public void Start(Guid id) { var current=Find(id);Commit(_timers.Select(timer=>timer.Id==id?current with {EndsAtUtc=_now().AddSeconds(current.DurationSeconds)}:timer).ToList()); }
    /// <summary>
    /// Find is called only so that an unknown id throws before anything is saved.
    /// </summary>
    public void Stop(Guid id) { Find(id);Commit(_timers.Select(timer=>timer.Id==id?timer with {EndsAtUtc=null}:timer).ToList()); }
    public void Delete(Guid id) { Find(id);Commit(_timers.Where(timer=>timer.Id!=id).ToList()); }
    public IReadOnlyList<ReplayTimer> CompleteDue()
    {
        // A timer is due when its end time is at or before now. Due timers are stopped, not
        // removed, so they can be started again.
        var now=_now(); var due=_timers.Where(timer=>timer.EndsAtUtc is {} endsAt && endsAt<=now).ToArray();
        if(due.Length==0) return due; _timers=_timers.Select(timer=>due.Any(item=>item.Id==timer.Id)?timer with {EndsAtUtc=null}:timer).ToList();
        // Unlike Commit, a failed save is ignored here: the timers stay stopped in memory and
        // Changed still fires.
        try{Save();}catch(IOException){}catch(UnauthorizedAccessException){}
        Changed?.Invoke(this,EventArgs.Empty); return due;
    }
    private ReplayTimer Find(Guid id)=>_timers.FirstOrDefault(timer=>timer.Id==id)??throw new InvalidOperationException("Таймер больше не существует.");
    private static string NormalizeName(string name)
    {
        var trimmed=name.Trim();
        // A name that is blank after trimming gets a default name. Longer names are cut to 60
        // characters.
        return trimmed.Length==0?"Таймер":trimmed[..Math.Min(60,trimmed.Length)];
    }
    private static void Validate(int durationSeconds,string soundId)
    {
        // 86399 seconds is one second short of a full day.
        if(durationSeconds is<1 or>86399) throw new ArgumentOutOfRangeException(nameof(durationSeconds),"Выберите время от 1 секунды до 23:59:59.");
        if(!IsSupportedSoundId(soundId))throw new ArgumentException("Выберите звук таймера.",nameof(soundId));
    }
    /// <summary>
    /// Accepts the three plain names, "builtin:" followed by an integer from 1 to 20, or "custom:"
    /// followed by a GUID in the 32-digit "N" format without hyphens.
    /// </summary>
    private static bool IsSupportedSoundId(string? id) => id is "soft" or "bell" or "chime" || (id?.StartsWith("builtin:",StringComparison.Ordinal)==true && int.TryParse(id.AsSpan("builtin:".Length),out var n) && n is>=1 and<=20) || (id?.StartsWith("custom:",StringComparison.Ordinal)==true && Guid.TryParseExact(id.AsSpan("custom:".Length),"N",out _));
    /// <summary>
    /// Used only when loading. The plain names map to builtin:1, builtin:2 and builtin:3, and any
    /// unsupported id falls back to builtin:1 instead of being rejected.
    /// </summary>
    private static string NormalizeSoundId(string? id)=>id switch {"soft"=>"builtin:1","bell"=>"builtin:2","chime"=>"builtin:3",_=>IsSupportedSoundId(id)?id!:"builtin:1"};
    private void Commit(List<ReplayTimer> next)
    {
        // Save runs before Changed, so listeners only ever see a list that was written to disk. On
        // failure the previous list returns and the exception propagates.
        var previous=_timers;_timers=next;try{Save();}catch{_timers=previous;throw;}Changed?.Invoke(this,EventArgs.Empty);
    }
    private void Load()
    {
        if(!File.Exists(_path))return;
        try
        {
            var loaded=JsonSerializer.Deserialize<List<ReplayTimer>>(File.ReadAllText(_path),JsonOptions)??[];
            // Entries with an empty id or a duration outside 1 to 86399 are dropped, and only the
            // first entry of each duplicated id is kept. End times that are not in the future are
            // cleared, so a timer that expired while the app was closed loads as stopped and is
            // never reported by CompleteDue.
            _timers=loaded.Where(timer=>timer.Id!=Guid.Empty&&timer.DurationSeconds is>=1 and<=86399)
                .GroupBy(timer=>timer.Id).Select(group=>group.First() with {Name=NormalizeName(group.First().Name??string.Empty),SoundId=NormalizeSoundId(group.First().SoundId),EndsAtUtc=group.First().EndsAtUtc is {} endsAt && endsAt>_now()?endsAt:null}).ToList();
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The unreadable file is renamed with a local timestamp suffix, replacing any backup
            // with the same name. If the rename fails, the service still starts with an empty
            // list.
            try{File.Move(_path,_path+$".broken-{DateTime.Now:yyyyMMdd-HHmmss}",true);}catch(IOException){}catch(UnauthorizedAccessException){}
            _timers=[];
        }
    }
    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary=_path+".tmp";
        File.WriteAllText(temporary,JsonSerializer.Serialize(_timers,JsonOptions));
        // The JSON is written completely to the .tmp file before it replaces the real file, so an
        // interrupted write leaves the previous file in place.
        File.Move(temporary,_path,true);
    }
}
