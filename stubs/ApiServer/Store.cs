// Replacement for the app's API server: what the app posted, kept in a JSON file of the data folder.
using System.Text.Json;

namespace ApiServer
{
    /// <summary>
    /// A realtime report as PostRealtime sends it, with the id and time the server gives it.
    /// </summary>
    public record Report(string Id, int SpeedtrapType, double Lon, double Lat, double Speed, double Dir, int DirType, double Limit, string Region, string Author, DateTime Time);

    /// <summary>
    /// Feedback on a POI as PostFeedback sends it, with the time it came.
    /// </summary>
    public record Feedback(string SpeedtrapId, int SpeedtrapType, string Database, int Method, int Type, string Comments, double Lon, double Lat, double Speed, double Dir, string User, DateTime Time);

    public record Votes(int Likes, int Dislikes, DateTime? LastLike, List<string> Comments);

    public class Store
    {
        /// <summary>
        /// SpeedtrapFeedbackType.Confirmed, the one positive feedback; the other types report a problem.
        /// </summary>
        const int Confirmed = 0;

        readonly object _Lock = new();
        string _Path;

        public List<Report> Reports { get; set; } = new();
        public List<Feedback> Feedbacks { get; set; } = new();
        public List<JsonElement> Telemetry { get; set; } = new();

        public static Store Load(string path)
        {
            var store = File.Exists(path) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path)) : new Store();
            store._Path = path;
            return store;
        }

        public void Add<T>(List<T> list, T item)
        {
            lock (_Lock)
            {
                list.Add(item);
                Directory.CreateDirectory(Path.GetDirectoryName(_Path));
                File.WriteAllText(_Path, JsonSerializer.Serialize(this));
            }
        }

        public T[] Snapshot<T>(List<T> list)
        {
            lock (_Lock)
            {
                return list.ToArray();
            }
        }

        /// <summary>
        /// The feedback on a POI counted: a confirmation is a like, any other type a dislike.
        /// </summary>
        public Votes VotesOf(IEnumerable<Feedback> feedbacks)
        {
            var likes = feedbacks.Where(f => f.Type == Confirmed).ToList();
            return new Votes(likes.Count, feedbacks.Count() - likes.Count, likes.Count > 0 ? likes.Max(f => f.Time) : null,
                feedbacks.Select(f => f.Comments).Where(c => !string.IsNullOrEmpty(c)).ToList());
        }
    }
}
