// Stand-in for the cloud's sync calls: macros, presets, preferences, per-device state, the device roster and the
// notification inbox of the signed-in customer, each write checked against the updated_at the client last saw.
using System.Text.Json.Nodes;

namespace RenlaNor.Stubs.CloudApi;

internal static class SyncEndpoints
{
    public static void Map(WebApplication app, CloudState state)
    {
        // Runs a call for the bearer's customer under the state lock, with the JSON body read first.
        void Post(string path, Func<SyncData, JsonObject, IResult> handle) =>
            app.MapPost(path, async (HttpRequest request) =>
            {
                if (await Reply.BodyAsync(request) is not { } body) return Reply.Fail(400, "INVALID_JSON");
                lock (state.Gate)
                    return state.Authenticate(request, out var failure, out _) is { } customer ? handle(customer.Sync, body) : failure!;
            });

        MapItems(Post, state, "macros", "macro", "MACRO", data => data.Macros, canDelete: _ => true);
        MapItems(Post, state, "presets", "preset", "PRESET", data => data.Presets,
            canDelete: preset => preset["is_default"] is not JsonValue v || !v.TryGetValue<bool>(out var isDefault) || !isDefault);

        Post("api/preferences/update", (data, body) =>
        {
            if (body["preferences"] is not JsonObject preferences) return Reply.Fail(400, "PREFERENCES_REQUIRED");
            if (data.Preferences != null && Reply.Str(body, "updated_at") != data.PreferencesUpdatedAt)
                return Reply.Fail(409, "PREFERENCES_CONFLICT");
            data.Preferences = (JsonObject)preferences.DeepClone();
            data.PreferencesUpdatedAt = state.NewStamp();
            return Reply.Ok(new JsonObject { ["updated_at"] = data.PreferencesUpdatedAt });
        });
        Post("api/preferences/get", (data, _) => Reply.Ok(new JsonObject
        {
            ["preferences"] = data.Preferences?.DeepClone(), ["updated_at"] = data.PreferencesUpdatedAt,
        }));

        Post("api/devices/update", (data, body) =>
        {
            var key = (Reply.Int(body, "vendor_id"), Reply.Int(body, "product_id"));
            var active = Reply.Str(body, "active_preset_uid");
            if (!data.Presets.ContainsKey(active)) return Reply.Fail(404, "ACTIVE_PRESET_NOT_FOUND");
            if (data.DeviceStates.TryGetValue(key, out var row) && Reply.Str(body, "updated_at") != row.UpdatedAt)
                return Reply.Fail(409, "DEVICE_STATE_CONFLICT");
            var stamp = state.NewStamp();
            data.DeviceStates[key] = (active, stamp);
            return Reply.Ok(new JsonObject { ["updated_at"] = stamp });
        });
        Post("api/devices/get", (data, body) =>
        {
            var found = data.DeviceStates.TryGetValue((Reply.Int(body, "vendor_id"), Reply.Int(body, "product_id")), out var row);
            return Reply.Ok(new JsonObject
            {
                ["active_preset_uid"] = found ? row.ActivePresetUid : null, ["updated_at"] = found ? row.UpdatedAt : null,
            });
        });
        Post("api/devices/add", (data, body) =>
        {
            var name = Reply.Str(body, "name");
            if (name.Length is 0 or > 255) return Reply.Fail(400, "INVALID_NAME");
            var key = (Reply.Int(body, "vendor_id"), Reply.Int(body, "product_id"));
            if (!data.Devices.TryAdd(key, name)) return Reply.Fail(409, "DEVICE_ALREADY_EXISTS");
            return Reply.Ok();
        });
        Post("api/devices/remove", (data, body) =>
            data.Devices.Remove((Reply.Int(body, "vendor_id"), Reply.Int(body, "product_id")))
                ? Reply.Ok()
                : Reply.Fail(404, "DEVICE_NOT_FOUND"));
        Post("api/devices/list", (data, _) =>
        {
            var list = new JsonArray();
            foreach (var ((vendorId, productId), name) in data.Devices)
                list.Add(new JsonObject { ["vendor_id"] = vendorId, ["product_id"] = productId, ["name"] = name });
            return Reply.Ok(new JsonObject { ["devices"] = list });
        });

        Post("api/notifications/add", (data, body) =>
        {
            string title = Reply.Str(body, "title"), type = Reply.Str(body, "type");
            if (title.Length is 0 or > 255) return Reply.Fail(400, "INVALID_TITLE");
            if (type.Length > 50) return Reply.Fail(400, "INVALID_TYPE");
            var notification = new JsonObject
            {
                ["id"] = state.NextNotificationId(), ["title"] = title, ["message"] = Reply.Str(body, "message"),
                ["type"] = type, ["is_read"] = false, ["created_at"] = DateTime.UtcNow.ToString("O"),
            };
            data.Notifications.Add(notification);
            return Reply.Ok(new JsonObject { ["notification"] = notification.DeepClone() });
        });
        Post("api/notifications/list", (data, _) =>
            Reply.Ok(new JsonObject { ["notifications"] = new JsonArray(data.Notifications.Select(n => n.DeepClone()).ToArray()) }));
        Post("api/notifications/read", (data, body) => OnNotification(data, body, n => n["is_read"] = true));
        Post("api/notifications/unread", (data, body) => OnNotification(data, body, n => n["is_read"] = false));
        Post("api/notifications/delete", (data, body) => OnNotification(data, body, n => data.Notifications.Remove(n)));
        Post("api/notifications/read_all", (data, _) =>
        {
            data.Notifications.ForEach(n => n["is_read"] = true);
            return Reply.Ok();
        });
        Post("api/notifications/delete_all", (data, _) =>
        {
            data.Notifications.Clear();
            return Reply.Ok();
        });
    }

    private static IResult OnNotification(SyncData data, JsonObject body, Action<JsonObject> change)
    {
        var id = body["notification_id"] is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0;
        if (data.Notifications.Find(n => (long)n["id"]! == id) is not { } notification) return Reply.Fail(404, "NOTIFICATION_NOT_FOUND");
        change(notification);
        return Reply.Ok();
    }

    /// <summary>create, update, delete, get and list of uid-keyed rows (macros, presets), kept verbatim.</summary>
    private static void MapItems(
        Action<string, Func<SyncData, JsonObject, IResult>> post, CloudState state, string plural, string single, string code,
        Func<SyncData, Dictionary<string, JsonObject>> rows, Func<JsonObject, bool> canDelete)
    {
        IResult Stored(Dictionary<string, JsonObject> items, string uid, JsonObject body)
        {
            var item = (JsonObject)body.DeepClone();
            item["updated_at"] = state.NewStamp();
            items[uid] = item;
            return Reply.Ok(new JsonObject { [single] = item.DeepClone() });
        }

        post($"api/{plural}/create", (data, body) =>
        {
            var uid = Reply.Str(body, "uid");
            if (uid.Length == 0) return Reply.Fail(400, "UID_REQUIRED");
            return rows(data).ContainsKey(uid) ? Reply.Fail(409, $"{code}_UID_ALREADY_EXISTS") : Stored(rows(data), uid, body);
        });
        post($"api/{plural}/update", (data, body) =>
        {
            var uid = Reply.Str(body, "uid");
            if (!rows(data).TryGetValue(uid, out var current)) return Reply.Fail(404, $"{code}_NOT_FOUND");
            if (Reply.Str(body, "updated_at") != Reply.Str(current, "updated_at")) return Reply.Fail(409, $"{code}_CONFLICT");
            return Stored(rows(data), uid, body);
        });
        post($"api/{plural}/delete", (data, body) =>
        {
            var uid = Reply.Str(body, "uid");
            if (!rows(data).TryGetValue(uid, out var current)) return Reply.Fail(404, $"{code}_NOT_FOUND");
            if (Reply.Str(body, "updated_at") != Reply.Str(current, "updated_at")) return Reply.Fail(409, $"{code}_CONFLICT");
            if (!canDelete(current)) return Reply.Fail(400, "DEFAULT_PRESET_CANNOT_BE_DELETED");
            rows(data).Remove(uid);
            return Reply.Ok();
        });
        post($"api/{plural}/get", (data, body) =>
            rows(data).TryGetValue(Reply.Str(body, "uid"), out var item)
                ? Reply.Ok(new JsonObject { [single] = item.DeepClone() })
                : Reply.Fail(404, $"{code}_NOT_FOUND"));
        post($"api/{plural}/list", (data, _) =>
            Reply.Ok(new JsonObject { [plural] = new JsonArray(rows(data).Values.Select(i => i.DeepClone()).ToArray()) }));
    }
}
