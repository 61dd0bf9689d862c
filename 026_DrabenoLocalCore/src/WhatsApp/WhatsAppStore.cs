/*
 * Reads and writes the WhatsApp channel's rows through Dapper: per-branch settings, conversations
 * keyed by chat key, inbound and outbound messages, and order drafts. Each database method uses
 * the caller's connection, and most writes accept the caller's transaction so several steps can
 * commit together. The listings and the outbound-queue updates run without a transaction. Outbound
 * sending follows a claim protocol: list queued messages, claim one by stamping sent_at, then mark
 * it sent or failed, or release the claim. Drafts move from BUILDING to AWAITING_CONFIRM to
 * SUBMITTED, and the quote hash guards the final step. Message ids come from one process-wide
 * monotonic generator, so ordering by id breaks ties in created_at.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>Acceso a la persistencia de WhatsApp (migración 019). Las escrituras usan la transacción que pase el caller, si la hay.</summary>
public sealed class WhatsAppStore
{
    /// <summary>
    /// Supplies the boolean-to-integer and timestamp-to-text fragments that are spliced into the
    /// SELECT strings below, so the same queries are composed through one dialect object.
    /// </summary>
    private readonly SqlDialect _dialect;

    public WhatsAppStore(SqlDialect dialect)
    {
        _dialect = dialect;
    }

    /// <summary>
    /// Wraps a column expression so the timestamp comes back as text. The row classes hold such
    /// values as strings, and ParseOrNull turns them back into DateTimeOffset when they are
    /// written.
    /// </summary>
    private string Ts(string col) { return _dialect.TimestampAsText(col); }

    /// <summary>
    /// Static, so every WhatsAppStore instance in the process shares one lock and one last id. The
    /// ordering guarantee therefore holds only within a single process.
    /// </summary>
    private static readonly object MessageIdLock = new object();
    /// <summary>
    /// A non-empty generated id always compares ordinally greater than the empty string, so the
    /// first call cannot take the increment path.
    /// </summary>
    private static string _lastMessageId = string.Empty;

    /// <summary>
    /// Called for every message row id, inbound and outbound. Ids handed out within this process
    /// are strictly increasing, even when several share an instant or the clock moves backwards.
    /// </summary>
    internal static string NextMessageId(DateTimeOffset now)
    {
        // Genera un ULID monótono: si el actual es <= el último usado, incrementa el último para asegurar orden.
        lock (MessageIdLock)
        {
            string current = Ulid.NewUlid(now);
            // Two ids made in the same millisecond can compare either way because their tails are
            // random. When the new id is not greater, the previous id is bumped by one instead.
            // For example, a last id ending in '7' yields the same id ending in '8'.
            if (string.CompareOrdinal(current, _lastMessageId) <= 0)
            {
                current = IncrementUlid(_lastMessageId);
            }
            // Recorded after either branch, so the next call compares against the id that was
            // actually returned.
            _lastMessageId = current;
            return current;
        }
    }

    /// <summary>
    /// Adds one to the 16-character random tail of a ULID, treating it as a base-32 number. The 10
    /// timestamp characters are left as they are.
    /// </summary>
    private static string IncrementUlid(string ulid)
    {
        // Codificación Crockford Base32 para ordenar lexicográficamente (los últimos 16 caracteres son aleatorios)
        const string CrockfordBase32 = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        // Works on a copy of the characters, so the string passed in is unchanged.
        char[] chars = ulid.ToCharArray();
        
        // Recorremos desde el último carácter hacia la izquierda hasta el índice 10 (inicio de los 80 bits aleatorios)
        for (int i = chars.Length - 1; i >= 10; i--)
        {
            // IndexOf gives -1 for a character outside the alphabet. Since -1 is below the last
            // index, such a character becomes '0' through the val + 1 step rather than throwing.
            int val = CrockfordBase32.IndexOf(chars[i]);
            
            if (val < CrockfordBase32.Length - 1)
            {
                // Sumamos 1 al carácter en Base32 y rompemos el bucle
                chars[i] = CrockfordBase32[val + 1];
                // Returns on the first character that did not carry. All 16 tail characters must
                // be 'Z' to reach the fallback after the loop.
                return new string(chars);
            }
            else
            {
                // Acarreo: rebobinamos al carácter '0' y seguimos sumando hacia la izquierda
                chars[i] = CrockfordBase32[0];
            }
        }
        
        // Desbordamiento de los 80 bits aleatorios: se genera un ULID nuevo.
        return Ulid.NewUlid();
    }

    /// <summary>
    /// Reads the settings row for one tenant and branch and turns the integer flags back into
    /// booleans. When no row exists, it returns a freshly constructed WhatsAppSettings, so callers
    /// never receive null.
    /// </summary>
    public async Task<WhatsAppSettings> GetSettingsAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, CancellationToken ct)
    {
        // BoolAsInt makes each flag read back as a number, which SettingsRow maps into long
        // fields. Each flag is then compared with 1, so any other stored value reads as false.
        var r = await conn.QuerySingleOrDefaultAsync<SettingsRow>(new CommandDefinition(
            $"SELECT {_dialect.BoolAsInt("bot_enabled")} AS \"BotEnabled\", {_dialect.BoolAsInt("allow_delivery")} AS \"AllowDelivery\",\r\n       {_dialect.BoolAsInt("allow_pickup")} AS \"AllowPickup\", {_dialect.BoolAsInt("allow_cash")} AS \"AllowCash\",\r\n       {_dialect.BoolAsInt("allow_card")} AS \"AllowCard\", staff_pause_minutes AS \"StaffPauseMinutes\",\r\n       draft_ttl_minutes AS \"DraftTtlMinutes\", stale_message_minutes AS \"StaleMessageMinutes\", welcome_text AS \"WelcomeText\",\r\n       {_dialect.BoolAsInt("ordering_paused")} AS \"OrderingPaused\", {Ts("ordering_paused_until")} AS \"OrderingPausedUntil\"\r\n  FROM whatsapp_settings WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { TenantId = tenantId, BranchId = branchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        
        if (r is not null)
        {
            return new WhatsAppSettings
            {
                BotEnabled = r.BotEnabled == 1,
                AllowDelivery = r.AllowDelivery == 1,
                AllowPickup = r.AllowPickup == 1,
                AllowCash = r.AllowCash == 1,
                AllowCard = r.AllowCard == 1,
                StaffPauseMinutes = r.StaffPauseMinutes,
                DraftTtlMinutes = r.DraftTtlMinutes,
                StaleMessageMinutes = r.StaleMessageMinutes,
                WelcomeText = r.WelcomeText,
                OrderingPaused = r.OrderingPaused == 1,
                OrderingPausedUntil = r.OrderingPausedUntil,
            };
        }
        // Nothing is written here. The defaults are whatever WhatsAppSettings initialises, and the
        // first SaveSettingsAsync or SetOrderingPausedAsync creates the row.
        return new WhatsAppSettings();
    }

    /// <summary>
    /// Upserts the editable settings, with one row per tenant and branch through the ON CONFLICT
    /// key. ordering_paused and ordering_paused_until are not in the column list, so saving
    /// settings leaves a pause set by SetOrderingPausedAsync untouched on an existing row.
    /// </summary>
    public async Task SaveSettingsAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, WhatsAppSettings s, DateTimeOffset now, CancellationToken ct)
    {
        // Flags are written as 1 or 0, matching the == 1 test in GetSettingsAsync.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO whatsapp_settings (tenant_id, branch_id, bot_enabled, allow_delivery, allow_pickup, allow_cash, allow_card,\r\n    staff_pause_minutes, draft_ttl_minutes, stale_message_minutes, welcome_text, updated_at)\r\nVALUES (@TenantId, @BranchId, @Bot, @Delivery, @Pickup, @Cash, @Card, @Pause, @Ttl, @Stale, @Welcome, @Now)\r\nON CONFLICT (tenant_id, branch_id) DO UPDATE SET\r\n    bot_enabled=excluded.bot_enabled, allow_delivery=excluded.allow_delivery, allow_pickup=excluded.allow_pickup,\r\n    allow_cash=excluded.allow_cash, allow_card=excluded.allow_card, staff_pause_minutes=excluded.staff_pause_minutes,\r\n    draft_ttl_minutes=excluded.draft_ttl_minutes, stale_message_minutes=excluded.stale_message_minutes,\r\n    welcome_text=excluded.welcome_text, updated_at=excluded.updated_at",
            new
            {
                TenantId = tenantId, BranchId = branchId,
                Bot = s.BotEnabled ? 1 : 0,
                Delivery = s.AllowDelivery ? 1 : 0,
                Pickup = s.AllowPickup ? 1 : 0,
                Cash = s.AllowCash ? 1 : 0,
                Card = s.AllowCard ? 1 : 0,
                Pause = s.StaffPauseMinutes,
                Ttl = s.DraftTtlMinutes,
                Stale = s.StaleMessageMinutes,
                Welcome = s.WelcomeText,
                Now = now,
            }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Upserts only the ordering-pause columns and updated_at. If no settings row exists yet, one
    /// is inserted with just these columns supplied.
    /// </summary>
    public async Task SetOrderingPausedAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, bool paused, DateTimeOffset? until, DateTimeOffset now, CancellationToken ct)
    {
        // Until is forced to null when unpausing, so lifting the pause also clears its end time.
        // When pausing, a null until stores a pause with no end time.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO whatsapp_settings (tenant_id, branch_id, ordering_paused, ordering_paused_until, updated_at)\r\nVALUES (@TenantId, @BranchId, @Paused, @Until, @Now)\r\nON CONFLICT (tenant_id, branch_id) DO UPDATE SET ordering_paused=excluded.ordering_paused,\r\n    ordering_paused_until=excluded.ordering_paused_until, updated_at=excluded.updated_at",
            new
            {
                TenantId = tenantId, BranchId = branchId,
                Paused = paused ? 1 : 0,
                Until = paused ? until : null,
                Now = now,
            }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the conversation's awaiting-confirmation draft to BUILDING and clears its quote
    /// hash, so an earlier quote can no longer pass ClaimForSubmitAsync. Drafts in other states are
    /// untouched, and matching zero rows is not an error.
    /// </summary>
    public Task ResetConfirmationAsync(IDbConnection conn, IDbTransaction? tx, string conversationId, DateTimeOffset now, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_order_drafts SET status='BUILDING', quote_hash=NULL, updated_at=@Now WHERE conversation_id=@Id AND status='AWAITING_CONFIRM'",
            new { Id = conversationId, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Moves a draft to SUBMITTED in a single conditional UPDATE. This succeeds only while the
    /// draft is still AWAITING_CONFIRM and its stored quote_hash equals the hash being confirmed.
    /// </summary>
    public async Task<bool> ClaimForSubmitAsync(IDbConnection conn, IDbTransaction? tx, string draftId, string quoteHash, DateTimeOffset now, CancellationToken ct)
    {
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_order_drafts SET status='SUBMITTED', submitted_at=@Now, updated_at=@Now WHERE id=@Id AND status='AWAITING_CONFIRM' AND quote_hash=@Hash",
            new { Id = draftId, Hash = quoteHash, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // One affected row means this caller won the claim. Zero means the draft was already
        // submitted, reset, or requoted with another hash, so a repeated confirmation cannot
        // submit it twice.
        return n == 1;
    }

    /// <summary>
    /// Shared column list for conversation reads, and each caller appends its own WHERE clause.
    /// Timestamps come back as text and needs_staff as an integer.
    /// </summary>
    private string ConversationSelect => $"SELECT id AS \"Id\", tenant_id AS \"TenantId\", branch_id AS \"BranchId\", chat_key AS \"ChatKey\",\r\n       phone_normalized AS \"PhoneNormalized\", display_name AS \"DisplayName\", customer_id AS \"CustomerId\",\r\n       pending_json AS \"PendingJson\", {_dialect.BoolAsInt("needs_staff")} AS \"NeedsStaff\",\r\n       {Ts("bot_paused_until")} AS \"BotPausedUntil\", paused_by_user_id AS \"PausedByUserId\",\r\n       {Ts("last_inbound_at")} AS \"LastInboundAt\", {Ts("updated_at")} AS \"UpdatedAt\"\r\n  FROM whatsapp_conversations";

    /// <summary>
    /// Looks up the conversation by tenant, branch and chat key, and inserts a new one when none is
    /// found. An existing row may have its phone or display name filled in on the way out.
    /// </summary>
    public async Task<WhatsAppConversationRow> GetOrCreateConversationAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string branchId, string chatKey, string? phoneNormalized, string? displayName, DateTimeOffset now, CancellationToken ct)
    {
        var existing = await conn.QuerySingleOrDefaultAsync<WhatsAppConversationRow>(new CommandDefinition(
            ConversationSelect + " WHERE tenant_id=@TenantId AND branch_id=@BranchId AND chat_key=@ChatKey",
            new { TenantId = tenantId, BranchId = branchId, ChatKey = chatKey }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (existing is not null)
        {
            // Because && binds tighter than ||, this updates in two cases: a phone arrives for a
            // conversation that has none, or a non-null display name differs from the stored one.
            // A known phone is never replaced.
            if (phoneNormalized is not null && existing.PhoneNormalized is null || displayName is not null && existing.DisplayName != displayName)
            {
                // The COALESCE order mirrors that rule: the stored phone wins over the new one,
                // while a new non-null name wins over the stored one.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE whatsapp_conversations SET phone_normalized=COALESCE(phone_normalized, @Phone), display_name=COALESCE(@Name, display_name) WHERE id=@Id",
                    new { Id = existing.Id, Phone = phoneNormalized, Name = displayName }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                // Applies the same merge in memory, so the returned row matches the database
                // without a second read.
                existing.PhoneNormalized = existing.PhoneNormalized ?? phoneNormalized;
                existing.DisplayName = displayName ?? existing.DisplayName;
            }
            return existing;
        }
        // Conversation ids come from Ulid.NewUlid directly. Only message ids go through the
        // monotonic NextMessageId.
        var id = Ulid.NewUlid(now).ToString();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO whatsapp_conversations (id, tenant_id, branch_id, chat_key, phone_normalized, display_name, created_at, updated_at)\r\nVALUES (@Id, @TenantId, @BranchId, @ChatKey, @Phone, @Name, @Now, @Now)",
            new { Id = id, TenantId = tenantId, BranchId = branchId, ChatKey = chatKey, Phone = phoneNormalized, Name = displayName, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Built in memory rather than read back. Fields not set here (customer, pending JSON,
        // staff flag, pause and inbound times) keep whatever defaults WhatsAppConversationRow
        // gives them, and UpdatedAt uses the round-trip "O" format.
        return new WhatsAppConversationRow
        {
            Id = id, TenantId = tenantId, BranchId = branchId, ChatKey = chatKey, PhoneNormalized = phoneNormalized,
            DisplayName = displayName, UpdatedAt = now.ToString("O"),
        };
    }

    /// <summary>
    /// The tenant is part of the filter, so an id that belongs to another tenant returns null.
    /// </summary>
    public Task<WhatsAppConversationRow?> GetConversationAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string id, CancellationToken ct)
    {
        return conn.QuerySingleOrDefaultAsync<WhatsAppConversationRow>(new CommandDefinition(
            ConversationSelect + " WHERE tenant_id=@TenantId AND id=@Id", new { TenantId = tenantId, Id = id }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the most recently updated conversations first, with id descending as the tie-breaker
    /// so pages are stable. The only varying SQL text is the fixed needs_staff literal, and limit
    /// is bound as a parameter.
    /// </summary>
    public async Task<IReadOnlyList<WhatsAppConversationRow>> ListConversationsAsync(IDbConnection conn, string tenantId, string branchId, bool onlyNeedsStaff, int limit, CancellationToken ct)
    {
        var sql = ConversationSelect + " WHERE tenant_id=@TenantId AND branch_id=@BranchId" + (onlyNeedsStaff ? " AND needs_staff=1" : string.Empty) + " ORDER BY updated_at DESC, id DESC LIMIT @Limit";
        var rows = await conn.QueryListSafeAsync<WhatsAppConversationRow>(new CommandDefinition(sql, new { TenantId = tenantId, BranchId = branchId, Limit = limit }, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows;
    }

    /// <summary>Última fila por conversación de la página (body ya recortado por la capa de aplicación).</summary>
    public async Task<IReadOnlyDictionary<string, (string Direction, string? Body)>> LastMessagesAsync(IDbConnection conn, string tenantId, IReadOnlyCollection<string> conversationIds, CancellationToken ct)
    {
        // Empty input returns an empty map without touching the database.
        if (conversationIds.Count == 0) return new Dictionary<string, (string Direction, string? Body)>();
        // The correlated subquery keeps every message at each conversation's latest created_at.
        // Several messages can share that instant, and the grouping below picks one.
        const string sql =
            "SELECT m.conversation_id AS \"ConversationId\", m.id AS \"Id\", m.direction AS \"Direction\", m.body AS \"Body\"\r\n  FROM whatsapp_messages m\r\n WHERE m.tenant_id=@TenantId AND m.conversation_id IN @Ids\r\n   AND m.created_at = (SELECT MAX(x.created_at) FROM whatsapp_messages x WHERE x.conversation_id = m.conversation_id)";
        // Desempate estable por `id` descendente — en empate exacto de created_at es
        // el mensaje más reciente insertado (ULID monotónico). Orden Ordinal sobre ULID Crockford Base32:
        // comparación bit a bit pura, consistente con CompareOrdinal en la app.
        var rows = await conn.QueryListSafeAsync<LastMessageRow>(new CommandDefinition(sql, new { TenantId = tenantId, Ids = conversationIds.ToArray() }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Groups by conversation and keeps the row with the highest id under ordinal comparison.
        // For example, two rows at the same created_at with ids ending A1 and A2 yield the A2 row.
        // Conversations with no messages are absent from the map.
        return rows.GroupBy(r => r.ConversationId)
                   .ToDictionary(g => g.Key, g => { var first = g.OrderByDescending(x => x.Id, StringComparer.Ordinal).First(); return (first.Direction, first.Body); });
    }

    /// <summary>Acumuladores OUT por estado + waiting_staff + fecha del último entrante del canal.</summary>
    public async Task<WhatsAppChannelCounts> GetChannelCountsAsync(IDbConnection conn, string tenantId, string branchId, CancellationToken ct)
    {
        // Counts outbound messages still QUEUED for this branch's real chats. The chat-key
        // patterns are the same suffixes that RealChatFilter and IsRealChatKey use, so group and
        // broadcast chats are left out.
        var queued = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM whatsapp_messages m JOIN whatsapp_conversations c ON c.id = m.conversation_id\r\n WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND (c.chat_key LIKE '%@s.whatsapp.net' OR c.chat_key LIKE '%@lid') AND m.direction='OUT' AND m.send_status='QUEUED'",
            new { TenantId = tenantId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Same join and chat-key filter, counting outbound messages that ended in FAILED.
        var failed = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM whatsapp_messages m JOIN whatsapp_conversations c ON c.id = m.conversation_id\r\n WHERE c.tenant_id=@TenantId AND c.branch_id=@BranchId AND (c.chat_key LIKE '%@s.whatsapp.net' OR c.chat_key LIKE '%@lid') AND m.direction='OUT' AND m.send_status='FAILED'",
            new { TenantId = tenantId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Counts conversations flagged for staff. This count has no chat-key filter.
        var needsStaff = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM whatsapp_conversations WHERE tenant_id=@TenantId AND branch_id=@BranchId AND needs_staff=1",
            new { TenantId = tenantId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // MAX is applied inside the timestamp-to-text wrapper, giving the branch's latest inbound
        // time. The result is null when there are no conversations or none has an inbound time.
        var lastInbound = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT " + Ts("MAX(last_inbound_at)") + " FROM whatsapp_conversations WHERE tenant_id=@TenantId AND branch_id=@BranchId",
            new { TenantId = tenantId, BranchId = branchId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Carries the three counts and the last inbound time text back to the caller in that
        // order.
        return new WhatsAppChannelCounts(queued, failed, needsStaff, lastInbound);
    }

    /// <summary>Solo chats reales (`@s.whatsapp.net` / `@lid`): nunca se envía salida a `status@broadcast` ni a `@g.us`.</summary>
    public static bool IsRealChatKey(string chatKey)
    {
        // The ordinal suffix match agrees with the LIKE patterns in RealChatFilter. A null key
        // returns false instead of throwing.
        return chatKey is not null
            && (chatKey.EndsWith("@s.whatsapp.net", StringComparison.Ordinal) || chatKey.EndsWith("@lid", StringComparison.Ordinal));
    }

    /// <summary>
    /// Lists queued outbound messages for real chats, oldest first, up to limit. Messages whose
    /// claim (sent_at) is older than staleClaimBefore are included, so a sender that stopped
    /// mid-send does not hold a message forever.
    /// </summary>
    public async Task<IReadOnlyList<OutboundQueueItem>> ListSendableOutboundAsync(IDbConnection conn, string tenantId, string branchId, DateTimeOffset staleClaimBefore, int limit, CancellationToken ct)
    {
        // Ordered by created_at and then id, so messages with the same timestamp still leave in
        // the order NextMessageId assigned.
        var sql =
            $"SELECT m.id AS \"Id\", m.conversation_id AS \"ConversationId\", c.chat_key AS \"ChatKey\", m.client_message_id AS \"ClientMessageId\",\r\n       m.body AS \"Body\", {Ts("m.created_at")} AS \"CreatedAt\"\r\n  FROM whatsapp_messages m JOIN whatsapp_conversations c ON c.id = m.conversation_id\r\n WHERE m.tenant_id=@TenantId AND c.branch_id=@BranchId AND m.direction='OUT' AND m.send_status='QUEUED'\r\n   AND {RealChatFilter} AND (m.sent_at IS NULL OR m.sent_at < @Stale)\r\n ORDER BY m.created_at, m.id LIMIT @Limit";
        var rows = await conn.QueryListSafeAsync<OutboundQueueItem>(new CommandDefinition(sql, new { TenantId = tenantId, BranchId = branchId, Stale = staleClaimBefore, Limit = limit }, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows;
    }

    /// <summary>
    /// Claims a queued message by stamping sent_at with now. The WHERE repeats the listing's
    /// eligibility test, so when two senders race for the same message only one UPDATE matches and
    /// returns 1.
    /// </summary>
    public async Task<bool> TryClaimOutboundAsync(IDbConnection conn, string messageId, DateTimeOffset now, DateTimeOffset staleClaimBefore, CancellationToken ct)
    {
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_messages SET sent_at=@Now WHERE id=@Id AND send_status='QUEUED' AND (sent_at IS NULL OR sent_at < @Stale)",
            new { Id = messageId, Now = now, Stale = staleClaimBefore }, flags: CommandFlags.Buffered, cancellationToken: ct));
        return n == 1;
    }

    /// <summary>
    /// Clears the claim, so the next listing offers the message again at once instead of waiting
    /// for the claim to go stale. It has no effect once the message has left QUEUED.
    /// </summary>
    public Task ReleaseOutboundClaimAsync(IDbConnection conn, string messageId, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_messages SET sent_at=NULL WHERE id=@Id AND send_status='QUEUED'", new { Id = messageId }, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Only a message still QUEUED is marked, so a second report for the same message changes
    /// nothing. sent_at moves from claim time to send time, and any earlier error text is cleared.
    /// </summary>
    public Task MarkOutboundSentAsync(IDbConnection conn, string messageId, string? waMessageId, DateTimeOffset now, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_messages SET send_status='SENT', wa_message_id=@WaId, sent_at=@Now, send_error=NULL WHERE id=@Id AND send_status='QUEUED'",
            new { Id = messageId, WaId = waMessageId, Now = now }, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// The error code is cut to its first 60 characters, so a 75-character code keeps characters 0
    /// to 59. The message leaves QUEUED, so the sendable listing no longer returns it.
    /// </summary>
    public Task MarkOutboundFailedAsync(IDbConnection conn, string messageId, string errorCode, CancellationToken ct)
    {
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_messages SET send_status='FAILED', send_error=@Error, sent_at=NULL WHERE id=@Id AND send_status='QUEUED'",
            new { Id = messageId, Error = errorCode.Length > 60 ? errorCode[..60] : errorCode }, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Writes the mutable conversation fields back from the in-memory row, matching on id alone.
    /// Text timestamps go through ParseOrNull, so an empty or unparsable value is stored as null.
    /// Apart from the phone, null fields overwrite stored values.
    /// </summary>
    public Task UpdateConversationAsync(IDbConnection conn, IDbTransaction? tx, WhatsAppConversationRow c, DateTimeOffset now, CancellationToken ct)
    {
        // row_version=row_version+1 en el mismo UPDATE. PhoneNormalized usa COALESCE: nunca se borra un teléfono ya guardado.
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_conversations SET pending_json=@PendingJson, needs_staff=@NeedsStaff, bot_paused_until=@BotPausedUntil,\r\n    phone_normalized=COALESCE(@PhoneNormalized, phone_normalized),\r\n    paused_by_user_id=@PausedByUserId, customer_id=@CustomerId, last_inbound_at=@LastInboundAt, updated_at=@Now,\r\n    row_version=row_version+1\r\n WHERE id=@Id",
            new
            {
                Id = c.Id, c.PendingJson, NeedsStaff = c.NeedsStaff, c.PhoneNormalized,
                BotPausedUntil = ParseOrNull(c.BotPausedUntil), c.PausedByUserId, c.CustomerId,
                LastInboundAt = ParseOrNull(c.LastInboundAt), Now = now,
            }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>Devuelve true si el mensaje entrante se insertó (false = duplicado de wa_message_id).</summary>
    public async Task<bool> InsertInboundAsync(IDbConnection conn, IDbTransaction? tx, WhatsAppConversationRow c, string? waMessageId, string author, string kind, string? body, DateTimeOffset now, CancellationToken ct)
    {
        // Inserts under a fresh monotonic id. The partial unique key on (conversation_id,
        // wa_message_id) turns a redelivered inbound message into a no-op, while rows with a null
        // wa_message_id are not deduplicated by this clause.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO whatsapp_messages (id, tenant_id, conversation_id, direction, author, wa_message_id, kind, body, created_at)\r\nVALUES (@Id, @TenantId, @ConversationId, 'IN', @Author, @WaId, @Kind, @Body, @Now)\r\nON CONFLICT (conversation_id, wa_message_id) WHERE wa_message_id IS NOT NULL DO NOTHING",
            new { Id = NextMessageId(now), TenantId = c.TenantId, ConversationId = c.Id, Author = author, WaId = waMessageId, Kind = kind, Body = body, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // Zero rows means the conflict clause skipped a duplicate delivery.
        return n == 1;
    }

    /// <summary>Devuelve el Id real del mensaje recién insertado (o null si el clientMessageId ya existía — dedup idempotente).</summary>
    public async Task<string?> EnqueueOutboundAsync(IDbConnection conn, IDbTransaction? tx, string tenantId, string conversationId, string author, string body, string? clientMessageId, DateTimeOffset now, CancellationToken ct)
    {
        // Without a client id, a fresh one is generated, so each such call enqueues a new message.
        // With a client id, repeating the same tenant and client id inserts nothing.
        var clientId = clientMessageId ?? Ulid.NewUlid(now).ToString();
        // The row id is separate from the client id and comes from the monotonic generator that
        // the send order relies on.
        var id = NextMessageId(now);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO whatsapp_messages (id, tenant_id, conversation_id, direction, author, client_message_id, kind, body, send_status, created_at)\r\nVALUES (@Id, @TenantId, @ConversationId, 'OUT', @Author, @ClientId, 'text', @Body, 'QUEUED', @Now)\r\nON CONFLICT (tenant_id, client_message_id) WHERE client_message_id IS NOT NULL DO NOTHING",
            new { Id = id, TenantId = tenantId, ConversationId = conversationId, Author = author, ClientId = clientId, Body = body, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A duplicate returns null and skips the conversation update, so a retry does not move
        // last_outbound_at.
        if (n == 0) return null;
        // Runs in the same transaction as the insert when one is given, so the message and the
        // conversation timestamps commit together.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_conversations SET last_outbound_at=@Now, updated_at=@Now WHERE id=@Id", new { Id = conversationId, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return id;
    }

    public async Task<IReadOnlyList<WhatsAppMessageRow>> ListMessagesAsync(IDbConnection conn, string tenantId, string conversationId, int limit, CancellationToken ct)
    {
        // Orders newest first so that LIMIT keeps the most recent messages, e.g. the last 50 of
        // 200 when limit is 50. Id breaks ties within a timestamp.
        var sql = "SELECT id AS \"Id\", conversation_id AS \"ConversationId\", direction AS \"Direction\", author AS \"Author\",\r\n       wa_message_id AS \"WaMessageId\", client_message_id AS \"ClientMessageId\", kind AS \"Kind\", body AS \"Body\",\r\n       send_status AS \"SendStatus\", " + Ts("created_at") + " AS \"CreatedAt\"\r\n  FROM whatsapp_messages WHERE tenant_id=@TenantId AND conversation_id=@ConversationId\r\n ORDER BY created_at DESC, id DESC LIMIT @Limit";
        var rows = await conn.QueryListSafeAsync<WhatsAppMessageRow>(new CommandDefinition(sql, new { TenantId = tenantId, ConversationId = conversationId, Limit = limit }, flags: CommandFlags.Buffered, cancellationToken: ct));
        rows.Reverse();
        return rows;
    }

    /// <summary>
    /// Shared column list for draft reads. submitted_at is not selected, so rows read here do not
    /// carry it.
    /// </summary>
    private string DraftSelect => $"SELECT id AS \"Id\", conversation_id AS \"ConversationId\", status AS \"Status\", lines_json AS \"LinesJson\",\r\n       fulfillment AS \"Fulfillment\", delivery_zone_id AS \"DeliveryZoneId\", address_text AS \"AddressText\",\r\n       {_dialect.BoolAsInt("address_confirmed")} AS \"AddressConfirmed\", payment_method AS \"PaymentMethod\",\r\n       pickup_minutes AS \"PickupMinutes\", quote_hash AS \"QuoteHash\", quote_total AS \"QuoteTotal\",\r\n       online_order_id AS \"OnlineOrderId\", {Ts("updated_at")} AS \"UpdatedAt\"\r\n  FROM whatsapp_order_drafts";

    /// <summary>
    /// Active means BUILDING or AWAITING_CONFIRM. Dapper's QuerySingleOrDefault throws if the query
    /// returns more than one row, so the conversation must have at most one active draft.
    /// </summary>
    public Task<WhatsAppDraftRow?> GetActiveDraftAsync(IDbConnection conn, IDbTransaction? tx, string conversationId, CancellationToken ct)
    {
        return conn.QuerySingleOrDefaultAsync<WhatsAppDraftRow>(new CommandDefinition(
            DraftSelect + " WHERE conversation_id=@ConversationId AND status IN ('BUILDING','AWAITING_CONFIRM')", new { ConversationId = conversationId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    public Task<WhatsAppDraftRow?> GetDraftAsync(IDbConnection conn, IDbTransaction? tx, string draftId, CancellationToken ct)
    {
        return conn.QuerySingleOrDefaultAsync<WhatsAppDraftRow>(new CommandDefinition(
            DraftSelect + " WHERE id=@Id", new { Id = draftId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Uses a list query with LIMIT 1 because a conversation can have several submitted drafts. The
    /// latest submitted_at wins, and id breaks ties.
    /// </summary>
    public async Task<WhatsAppDraftRow?> GetLastSubmittedDraftAsync(IDbConnection conn, IDbTransaction? tx, string conversationId, CancellationToken ct)
    {
        var rows = await conn.QueryListSafeAsync<WhatsAppDraftRow>(new CommandDefinition(
            DraftSelect + " WHERE conversation_id=@ConversationId AND status='SUBMITTED' ORDER BY submitted_at DESC, id DESC LIMIT 1", new { ConversationId = conversationId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows.FirstOrDefault();
    }

    /// <summary>
    /// Starts a draft in BUILDING with an empty JSON array of lines. The returned row carries only
    /// the id, the conversation id and UpdatedAt.
    /// </summary>
    public async Task<WhatsAppDraftRow> CreateDraftAsync(IDbConnection conn, IDbTransaction? tx, WhatsAppConversationRow c, DateTimeOffset now, CancellationToken ct)
    {
        var id = Ulid.NewUlid(now).ToString();
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO whatsapp_order_drafts (id, tenant_id, branch_id, conversation_id, status, lines_json, created_at, updated_at)\r\nVALUES (@Id, @TenantId, @BranchId, @ConversationId, 'BUILDING', '[]', @Now, @Now)",
            new { Id = id, TenantId = c.TenantId, BranchId = c.BranchId, ConversationId = c.Id, Now = now }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return new WhatsAppDraftRow { Id = id, ConversationId = c.Id, UpdatedAt = now.ToString("O") };
    }

    /// <summary>
    /// Overwrites every editable draft column from the in-memory row, nulls included, matching on
    /// id alone. Passing submitted also sets submitted_at to now, which GetLastSubmittedDraftAsync
    /// orders by.
    /// </summary>
    public Task SaveDraftAsync(IDbConnection conn, IDbTransaction? tx, WhatsAppDraftRow d, DateTimeOffset now, CancellationToken ct, bool submitted = false)
    {
        // The optional fragment is a fixed literal, so only bound parameters vary between calls.
        var setSubmitted = submitted ? ", submitted_at=@Now" : string.Empty;
        return conn.ExecuteAsync(new CommandDefinition(
            "UPDATE whatsapp_order_drafts SET status=@Status, lines_json=@LinesJson, fulfillment=@Fulfillment, delivery_zone_id=@DeliveryZoneId,\r\n    address_text=@AddressText, address_confirmed=@AddressConfirmed, payment_method=@PaymentMethod, pickup_minutes=@PickupMinutes,\r\n    quote_hash=@QuoteHash, quote_total=@QuoteTotal, online_order_id=@OnlineOrderId, updated_at=@Now" + setSubmitted + "\r\n WHERE id=@Id",
            new
            {
                Id = d.Id, d.Status, d.LinesJson, d.Fulfillment, d.DeliveryZoneId, d.AddressText,
                AddressConfirmed = d.AddressConfirmed, d.PaymentMethod, PickupMinutes = d.PickupMinutes, d.QuoteHash, QuoteTotal = d.QuoteTotal,
                d.OnlineOrderId, Now = now,
            }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Parses with the invariant culture. A value without an offset is read as UTC, and every
    /// result is converted to UTC. Null, empty or unparsable input yields null instead of an error.
    /// </summary>
    private static DateTimeOffset? ParseOrNull(string? s)
    {
        return DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.ToUniversalTime() : null;
    }

    /// <summary>Filtro SQL de chats reales (no sirve a @g.us ni a status@broadcast).</summary>
    internal const string RealChatFilter = "(c.chat_key LIKE '%@s.whatsapp.net' OR c.chat_key LIKE '%@lid')";

    /// <summary>
    /// Projection for LastMessagesAsync. Id is carried only to break ties in created_at.
    /// </summary>
    private sealed class LastMessageRow
    {
        public string ConversationId { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Direction { get; set; } = string.Empty;
        public string? Body { get; set; }
    }

    /// <summary>
    /// Raw settings shape: flags and minute counts arrive as integers mapped to long, and the pause
    /// end time arrives as text.
    /// </summary>
    private sealed class SettingsRow
    {
        public long BotEnabled { get; set; }
        public long AllowDelivery { get; set; }
        public long AllowPickup { get; set; }
        public long AllowCash { get; set; }
        public long AllowCard { get; set; }
        public long StaffPauseMinutes { get; set; }
        public long DraftTtlMinutes { get; set; }
        public long StaleMessageMinutes { get; set; }
        public string? WelcomeText { get; set; }
        public long OrderingPaused { get; set; }
        /// <summary>
        /// Passed on to WhatsAppSettings unparsed, as the text the dialect produced.
        /// </summary>
        public string? OrderingPausedUntil { get; set; }
    }
}
