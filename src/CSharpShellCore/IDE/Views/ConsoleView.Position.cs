namespace CSharpShellCore.IDE.Views;

public partial class ConsoleView {
  /// <summary>
  /// Row and col of a position, rows counted by '\n' as GetFromLineCol counts them. Throws for a position outside the text
  /// </summary>
  private static (int row, int col) GetFromPosUnsafe(string text, int pos) {
    if (pos < 0 || pos > text.Length) {
      throw new ArgumentOutOfRangeException(nameof(pos));
    }

    var lineStart = pos == 0 ? 0 : text.LastIndexOf('\n', pos - 1) + 1;

    return (text.Take(pos).Count(x => x == '\n'), pos - lineStart);
  }
}
