/*
 * Turns each change pulled from the server into a write on the local store, and gathers in a
 * RemoteChangeSet what the screens must refresh: chapters, chapter lists, works, memos, images,
 * the tree, stats and notices. ApplyAsync picks a path by the pair of entity and field. Purges and
 * non-chapter deletes become tombstones, every other chapter change goes through
 * ApplyChapterAsync, and works, folders, images and stats are deserialized from the change's value
 * and handed to the store. Only an Applied outcome is recorded, through Mark or, for chapters,
 * inside ApplyChapterAsync.
 */
using System.Text.Json;
using Fenlelix.Client.Local;
using Fenlelix.Contracts;

namespace Fenlelix.Client.Sync;

public sealed partial class SyncEngine
{
    /// Applies one pulled change (a field change carries the PushOp's value of that field, a create or restore the
    /// whole item) and records what it changed for the screens.
    private async Task ApplyAsync(FenlelixApiClient api, PullChange change, RemoteChangeSet changes, CancellationToken ct)
    {
        // The server kept the overwritten text of this device in a snapshot.
        if (change.Conflict && change.LoserDeviceId == _deviceId)
            changes.Notices.Add(new SyncNotice(SyncNoticeKind.ConflictLost, change.Entity == "chapter" ? change.Id : null, change.Field,
                "다른 기기에서 같은 곳을 고쳐 이 기기의 글이 덮였습니다. 덮인 글은 히스토리에 있습니다."));

        // A change without a value yields a default JsonElement; the purge and delete cases never
        // read it, and only the chapter path passes it on.
        var value = change.Value ?? default;
        switch (change.Entity, change.Field)
        {
            // Listed first, so a purge of any entity, a chapter too, takes this path rather than
            // its entity's case below.
            case (_, "purge"):
            {
                // Read before the tombstone, so Mark can name the image's chapter or work as the
                // store held it before the purge.
                var held = _store.GetImage(change.Id);
                if (_store.ApplyTombstone(change.Entity, change.Id, true).Outcome == ApplyOutcome.Applied) Mark(change, changes, held);
                break;
            }
            case ("work" or "folder" or "image", "delete"):
                if (_store.ApplyTombstone(change.Entity, change.Id, false).Outcome == ApplyOutcome.Applied) Mark(change, changes);
                break;
            case ("chapter", _):
                await ApplyChapterAsync(api, change, value, changes, ct);
                break;
            case ("work", _):
            {
                var work = JsonSerializer.Deserialize<WorkDetail>(value, JsonCanon.Wire)!;
                work.Id = change.Id;
                // A create or restore carries the whole work, so it clears the deletion time; a
                // field change stamps only that field's revision with the change's Rev.
                var whole = change.Field is "create" or "restore";
                if (change.Field == "meta") work.MetaRev = change.Rev;
                if (change.Field == "place") work.PlaceRev = change.Rev;
                if (change.Field == "memo") work.MemoRev = change.Rev;
                if (whole) work.DeletedAtUtc = null;
                if (_store.ApplyRemoteWork(work, whole).Outcome == ApplyOutcome.Applied) Mark(change, changes);
                break;
            }
            case ("folder", _):
            {
                var folder = JsonSerializer.Deserialize<FolderDetail>(value, JsonCanon.Wire)!;
                folder.Id = change.Id;
                var whole = change.Field is "create" or "restore";
                if (change.Field == "title") folder.TitleRev = change.Rev;
                if (change.Field == "place") folder.PlaceRev = change.Rev;
                if (whole) folder.DeletedAtUtc = null;
                if (_store.ApplyRemoteFolder(folder, whole).Outcome == ApplyOutcome.Applied) Mark(change, changes);
                break;
            }
            case ("image", _):
                if (_store.ApplyRemoteImage(JsonSerializer.Deserialize<ImageMeta>(value, JsonCanon.Wire)!).Outcome == ApplyOutcome.Applied)
                    Mark(change, changes);
                break;
            case ("stat", _):
                if (_store.ApplyRemoteStat(JsonSerializer.Deserialize<DailyStatRow>(value, JsonCanon.Wire)!).Outcome == ApplyOutcome.Applied)
                    Mark(change, changes);
                break;
        }
    }

    private async Task ApplyChapterAsync(FenlelixApiClient api, PullChange change, JsonElement value, RemoteChangeSet changes,
        CancellationToken ct)
    {
        // A create reaches the store as a restore, so both carry the whole chapter through one
        // path; from here on the mapped name is used, which makes a create be recorded like a
        // restore.
        var field = change.Field == "create" ? "restore" : change.Field;
        // A chapter this store already holds needs nothing from its create.
        var result = change.Field == "create" && _store.GetChapter(change.Id) is not null
            ? new ApplyResult(ApplyOutcome.Skipped)
            : _store.ApplyRemoteChapterField(change.Id, field, value, change.Rev,
                field == "delete" ? change.DeletedAtUtc ?? DateTime.UtcNow : null);
        if (result.Outcome == ApplyOutcome.NotFound)
        {
            // A chapter this store lacks is fetched whole; one purged meanwhile is no longer there.
            ChapterDetail? detail;
            // Other API errors propagate; a 404 leaves detail null, the outcome stays NotFound and
            // the return below records nothing.
            try { detail = await api.GetChapterAsync(change.Id, ct); }
            catch (FenlelixApiException ex) when (ex.StatusCode == 404) { detail = null; }
            if (detail is not null) result = _store.ApplyRemoteChapter(detail);
        }
        if (result.Outcome != ApplyOutcome.Applied) return;

        if (AllFields.Contains(field)) changes.Field(change.Id, field);
        // A field named in AllFields is refreshed on its own; a change of deletion state, a sort
        // or any other field name redraws the work's chapter list, keyed by ParentId, else the
        // stored chapter's WorkId, else Guid.Empty.
        if (result.DeletedChanged || field == "sort" || !AllFields.Contains(field))
            changes.ChapterLists.Add(change.ParentId ?? _store.GetChapter(change.Id)?.WorkId ?? Guid.Empty);
        if (result.LocalLost)
            changes.Notices.Add(field switch
            {
                "delete" => new SyncNotice(SyncNoticeKind.DeletedElsewhere, change.Id, null,
                    "다른 기기에서 이 장을 지워 아직 올리지 못한 수정을 버렸습니다."),
                "sort" => new SyncNotice(SyncNoticeKind.ReorderConflict, change.Id, field,
                    "다른 기기에서 장 순서를 바꿔 그 순서를 따랐습니다. 필요하면 다시 정렬해 주세요."),
                _ => new SyncNotice(SyncNoticeKind.LocalLost, change.Id, field,
                    "서버가 거절했던 이 기기의 수정 대신 다른 기기의 내용을 들였습니다."),
            });
    }

    /// Records an applied change of a work, folder, image or stat; a purged image comes as the store held it.
    private void Mark(PullChange change, RemoteChangeSet changes, LocalImage? image = null)
    {
        // A chapter reaches Mark only from the purge case, since all other chapter changes are
        // recorded in ApplyChapterAsync.
        switch (change.Entity)
        {
            case "chapter":
                changes.ChapterLists.Add(change.ParentId ?? Guid.Empty);
                break;
            case "work":
                changes.Works.Add(change.Id);
                // A meta change refreshes only the work; every other work change but memo, such as
                // create, place, delete or purge, also redraws the tree.
                if (change.Field == "memo") changes.WorkMemos.Add(change.Id);
                else if (change.Field != "meta") changes.Tree = true;
                break;
            case "folder":
                changes.Tree = true;
                break;
            case "image":
                // The chapter whose pictures changed; an image on no chapter changes its work.
                image ??= _store.GetImage(change.Id);
                // Falls back from the image's chapter to its work, then to the change's ParentId,
                // then to the change's own Id; an image missing from the store with no ParentId
                // thus marks a work keyed by the image id.
                if (image?.ChapterId is { } chapterId) changes.Images.Add(chapterId);
                else changes.Works.Add(image?.WorkId ?? change.ParentId ?? change.Id);
                break;
            case "stat":
                changes.Stats = true;
                break;
        }
    }
}
