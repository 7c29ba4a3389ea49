namespace SentinelLogBook.Core.Awards;

/// <summary>
/// WAE award entities.
/// </summary>
public static class WaeEntities
{
    /// <summary>ADIF DXCC codes of the WAE entities.</summary>
    public static readonly int[] Adif = { 5, 7, 21, 27, 40, 45, 52, 54, 61, 106, 114, 117, 118, 122, 126, 145, 146, 149, 167, 179, 180, 203, 206, 209, 212, 214, 221, 222, 223, 224, 225, 227, 230, 233, 236, 239, 242, 245, 246, 248, 251, 254, 257, 259, 260, 263, 265, 266, 269, 272, 275, 278, 279, 281, 284, 287, 288, 294, 295, 296, 390, 497, 499, 501, 502, 503, 504, 514, 522 };
}
