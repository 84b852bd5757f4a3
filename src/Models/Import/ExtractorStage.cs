namespace BrabeVio.Models.Import;

/// <summary>Which stage the extractor just entered.</summary>
public enum ExtractorStage { Extract, Decompile, Compile }
