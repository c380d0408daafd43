namespace Fenlelix.Client.Sync;

/// <summary>동기화 상태.</summary>
public enum SyncState
{
    /// <summary>계정 없음(미로그인·익명).</summary>
    LocalOnly,
    /// <summary>서버 응답 실패 — 「서버 응답 없음」.</summary>
    Offline,
    /// <summary>처음 진입·로그인 직후 따라잡기.</summary>
    Syncing,
    /// <summary>따라잡기 끝(활성).</summary>
    Online,
    /// <summary>로그인이 풀림(토큰 만료·401).</summary>
    NeedsLogin,
}
