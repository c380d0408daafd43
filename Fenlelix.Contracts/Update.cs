/*
 * Request and response records for optimistic updates of a single field and for reordering items
 * by sort key, each carrying an optional base revision.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Fenlelix.Contracts;

public sealed record UpdateFieldRequest(string Value, long? BaseRev);

public sealed record FieldUpdateResponse(long Rev, bool Conflict);

public sealed record ReorderItem(Guid Id, string SortKey, long? BaseRev);

public sealed record ReorderRequest(IReadOnlyList<ReorderItem> Items);
