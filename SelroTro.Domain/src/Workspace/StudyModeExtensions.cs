/*
 * Maps a study mode to its display label: ARAM or Summoner's Rift.
 */
namespace SelroTro.Domain.Workspace;

public static class StudyModeExtensions
{
    public static string Label(this StudyMode mode) => mode == StudyMode.Aram ? "ARAM" : "Summoner's Rift";
}
