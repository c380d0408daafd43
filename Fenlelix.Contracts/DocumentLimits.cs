/*
 * Compile-time limits for document bodies, titles, snapshots and images, kept as one shared set of
 * constants.
 */
namespace Fenlelix.Contracts;

/// <summary>服务端与 <c>data-model.md</c> 对齐的单一常量源（API 侧）。</summary>
public static class DocumentLimits
{
    public const int BodyJsonMaxBytes = 4_194_304; // 4 MiB
    public const int TitleMaxChars = 500; // ≤ 500 码位
    public const int BodyGraphemeMax = 200_000;
    /// <summary>
    /// A lower grapheme threshold than BodyGraphemeMax.
    /// </summary>
    public const int BodyGraphemeWarn = 80_000;
    public const int SnapshotSoftCap = 50;
    public const int SnapshotPinDays = 14;
    public const int ImageMaxBytes = 20_971_520; // 20 MiB
}
