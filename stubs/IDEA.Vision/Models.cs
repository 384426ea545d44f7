// Stand-in for the IDEA vision server's models (not to be had).
namespace IDEA.Vision.Models;

public enum ImageHistoryPasteFormat
{
  JpgAndDat
}

public record ImagePasteProps(string From, string To);

public record ImageToHistoryProps(string From, int MaximumImages, ImageHistoryPasteFormat Format, string FolderName);

public record Judgement(string Value);

public record VisionDetailedResult(Judgement Judgement);
