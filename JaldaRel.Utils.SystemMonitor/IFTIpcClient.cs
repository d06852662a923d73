namespace JaldaRel.Utils.SystemMonitor
{
  /// <summary>
  /// What a running instance offers to another instance of the program.
  /// </summary>
  public interface IFTIpcClient
  {
    /// <summary>
    /// Loads the configuration (folder, zip file or URL) handed over by the other instance.
    /// </summary>
    void UpdateConfigurationDiffInstance(string filePath);
  }
}
