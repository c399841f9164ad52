using MiniExcelLibs;

namespace RedshiftSQLab.Services;

/// <summary>Writes a result as one .xlsx sheet through MiniExcel, with CsvExportService's file guarantees.</summary>
internal static class ExcelExportService
{
    internal static void Save(
        string path,
        QueryResult result,
        CancellationToken cancellation = default,
        Action<long, string>? progress = null)
    {
        if (result.Columns.Length == 0) throw new ArgumentException("出力する列がありません。");
        path = Path.GetFullPath(path);
        // Same placement as the CSV export: one volume for the move, hidden while it is written.
        string temporaryPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            cancellation.ThrowIfCancellationRequested();
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The header is written as a plain first row, so duplicate or empty column names
                // survive; keys are column positions.
                stream.SaveAs(Sheet(result, cancellation, progress), printHeader: false, excelType: ExcelType.XLSX);
                stream.Flush(flushToDisk: true);
            }
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke(result.Rows.Count, "保存先へ反映中");
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    // Rows are produced lazily while MiniExcel writes, so cancellation stops the write mid-sheet.
    private static IEnumerable<IDictionary<string, object?>> Sheet(
        QueryResult result,
        CancellationToken cancellation,
        Action<long, string>? progress)
    {
        yield return Row(result.Columns);
        long written = 0;
        foreach (string?[] values in result.Rows)
        {
            cancellation.ThrowIfCancellationRequested();
            if (values.Length != result.Columns.Length)
                throw new InvalidDataException("結果の列数が一致しません。");
            yield return Row(values);
            if (++written % 1_000 == 0) progress?.Invoke(written, "Excelへ出力中");
        }
    }

    // Values stay text and null stays an empty cell.
    private static IDictionary<string, object?> Row(string?[] values)
    {
        var row = new Dictionary<string, object?>(values.Length);
        for (int column = 0; column < values.Length; column++) row[column.ToString()] = values[column];
        return row;
    }
}
