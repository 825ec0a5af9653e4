using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BraveRia.SpeedtrapAlert.Dto;

namespace BraveRia.SpeedtrapAlert.Speedtraps;

/// <summary>
/// Votes and comments of speedtraps from the POI feedback answer of the API.
/// </summary>
public static class SpeedtrapStats
{
    /// <summary>
    /// Reads a GeoJSON FeatureCollection whose features carry "id", a Point geometry and the
    /// properties "likes", "dislikes", "lastLike" (ISO 8601) and "comments" (array of texts).
    /// A feature without an id is left out.
    /// </summary>
    public static IEnumerable<GeoJsonSpeedtrapFeedback> GetFeedbacks(string json)
    {
        var feedbacks = new List<GeoJsonSpeedtrapFeedback>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("features", out var features))
            return feedbacks;

        foreach (var feature in features.EnumerateArray())
        {
            if (!feature.TryGetProperty("id", out var id))
                continue;

            var feedback = new GeoJsonSpeedtrapFeedback { Id = id.ValueKind == JsonValueKind.String ? id.GetString() : id.GetRawText() };
            if (feature.TryGetProperty("geometry", out var geometry) && geometry.TryGetProperty("coordinates", out var coordinates))
                feedback.Geometry = new GeoJsonSpeedtrapGeometry { Coordinates = coordinates.EnumerateArray().Select(c => c.GetDouble()).ToList() };

            if (feature.TryGetProperty("properties", out var properties))
            {
                if (properties.TryGetProperty("likes", out var likes))
                    feedback.Likes = likes.GetInt32();
                if (properties.TryGetProperty("dislikes", out var dislikes))
                    feedback.Dislikes = dislikes.GetInt32();
                if (properties.TryGetProperty("lastLike", out var lastLike) && lastLike.ValueKind == JsonValueKind.String)
                    feedback.LastLike = lastLike.GetDateTimeOffset();
                if (properties.TryGetProperty("comments", out var comments) && comments.ValueKind == JsonValueKind.Array)
                    feedback.Comments = comments.EnumerateArray().Select(c => c.GetString()).ToList();
            }

            feedbacks.Add(feedback);
        }

        return feedbacks;
    }

    /// <summary>
    /// Gives each speedtrap with a feedback of its id the likes, dislikes, reliability
    /// (likes - dislikes) / (likes + dislikes) and comments, then calls onUpdated for it.
    /// </summary>
    public static void UpdateStats(IEnumerable<Speedtrap> speedtraps, IEnumerable<GeoJsonSpeedtrapFeedback> feedbacks, Action<GeoJsonSpeedtrapFeedback, Speedtrap> onUpdated)
    {
        var byId = new Dictionary<string, GeoJsonSpeedtrapFeedback>();
        foreach (var feedback in feedbacks)
            byId[feedback.Id] = feedback;

        foreach (var speedtrap in speedtraps)
        {
            if (speedtrap.Id == null || !byId.TryGetValue(speedtrap.Id, out var feedback))
                continue;

            speedtrap.Likes = feedback.Likes;
            speedtrap.Dislikes = feedback.Dislikes;
            int votes = feedback.Likes + feedback.Dislikes;
            speedtrap.Reliability = votes > 0 ? (double)(feedback.Likes - feedback.Dislikes) / votes : 0;
            speedtrap.Comments = feedback.Comments?.ToList();
            onUpdated?.Invoke(feedback, speedtrap);
        }
    }
}
