namespace ApplicationCore.Entities;

public class GridCardToken : Token
{
    protected GridCardToken()
    {
    }

    /// <summary>
    /// The seed string is read row by row: row r holds the characters r*width up to (r+1)*width,
    /// each kept as its low 8 bits. Its length must be width times height.
    /// </summary>
    public GridCardToken(int tokenProductId, int tokenStoreId, string serialNumber, byte width, byte height,
        string secret, int orgId, int tokenConditionId, string assetNumber)
        : base(tokenProductId, tokenStoreId, serialNumber, orgId, false, tokenConditionId, assetNumber)
    {
        if (secret == null || secret.Length != width * height)
        {
            throw new ArgumentException("Secret does not contain the correct number of characters for the grid specified");
        }

        Width = width;
        Height = height;
        Secret = SecretRows(secret, width, height);
    }

    /// <summary>
    /// Splits the seed string into height rows of width cells, as the constructor describes.
    /// </summary>
    public static byte[][] SecretRows(string secret, byte width, byte height)
    {
        var rows = new byte[height][];
        for (int row = 0; row < height; row++)
        {
            rows[row] = secret.Substring(row * width, width).Select(x => (byte)x).ToArray();
        }

        return rows;
    }

    public byte Width { get; set; }

    public byte Height { get; set; }

    /// <summary>
    /// One array of Width cells per row, Height rows.
    /// </summary>
    public byte[][] Secret { get; set; }

    /// <summary>
    /// A challenge point is (column, row), counted from 0. The response holds one character per
    /// point, in the order of the points (white space is ignored), each equal to that cell.
    /// </summary>
    public bool VerifyResponseToChallenge(List<Tuple<byte, byte>> challengePoints, string responseCellValues)
    {
        if (challengePoints == null || challengePoints.Count == 0 || responseCellValues == null)
        {
            return false;
        }

        var response = new string(responseCellValues.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (response.Length != challengePoints.Count)
        {
            return false;
        }

        for (int i = 0; i < challengePoints.Count; i++)
        {
            int column = challengePoints[i].Item1;
            int row = challengePoints[i].Item2;
            if (row >= Height || column >= Width || Secret[row][column] != (byte)response[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Free navigation: the code is read off the card from any starting cell, each next character
    /// in the cell above, below, left or right of the one before. With wrapping, a step off one
    /// edge comes in at the opposite edge; without it, the walk stays on the card.
    /// </summary>
    public bool VerifyFreeNagivation(bool allowNavigationWrapping, string code)
    {
        if (string.IsNullOrEmpty(code) || Width == 0 || Height == 0)
        {
            return false;
        }

        var current = new HashSet<(int Row, int Column)>();
        for (int row = 0; row < Height; row++)
        {
            for (int column = 0; column < Width; column++)
            {
                if (Secret[row][column] == (byte)code[0])
                {
                    current.Add((row, column));
                }
            }
        }

        (int Row, int Column)[] steps = [(-1, 0), (1, 0), (0, -1), (0, 1)];
        for (int i = 1; i < code.Length && current.Count > 0; i++)
        {
            var next = new HashSet<(int Row, int Column)>();
            foreach (var cell in current)
            {
                foreach (var step in steps)
                {
                    int row = cell.Row + step.Row;
                    int column = cell.Column + step.Column;
                    if (allowNavigationWrapping)
                    {
                        row = (row + Height) % Height;
                        column = (column + Width) % Width;
                    }
                    else if (row < 0 || row >= Height || column < 0 || column >= Width)
                    {
                        continue;
                    }

                    if (Secret[row][column] == (byte)code[i])
                    {
                        next.Add((row, column));
                    }
                }
            }

            current = next;
        }

        return current.Count > 0;
    }
}
