/// <summary>
/// Deduplication settings of a volume
/// </summary>
public struct DeduplicationInfo
{
  public string VolumeId;
  public string Volume;
  public bool Enabled;
  /// <summary>
  /// Copies of this struct share these arrays, and a default instance leaves them null.
  /// </summary>
  public string[] ExcludeFolder;
  public string[] ExcludeFileType;
  public string[] ExcludeFileTypeDefault;
  public string[] NoCompressionFileType;
}
