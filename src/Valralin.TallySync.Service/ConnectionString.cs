namespace Valralin.TallySync.Service;

/// <summary>
/// How the service finds the database connection string: the product's own
/// database settings first, then the encrypted file in the data folder, and
/// the environment variable as the last fallback.
/// </summary>
internal static class ConnectionString
{
    public const string Variable = "TALLYSYNC_SQL";

    /// <summary>
    /// Null until UseProductDatabase is called. Until then Read starts at the encrypted file.
    /// </summary>
    private static Func<string?>? _product;

    public static void UseProductDatabase(Func<string?> resolve) => _product = resolve;

    /// <summary>
    /// The first non-null source wins: product settings, then the encrypted file, then the
    /// environment variable.
    /// </summary>
    public static string? Read() =>
        _product?.Invoke()
        ?? SecretStore.TryRead()
        ?? FromEnvironment();

    /// <summary>
    /// Checks the sources in the same order as Read so the label matches. It runs the delegate and
    /// reads the file again.
    /// </summary>
    public static string Source()
    {
        if (_product?.Invoke() != null)
        {
            return "installation settings";
        }

        if (SecretStore.TryRead() != null)
        {
            return "encrypted file";
        }

        return FromEnvironment() == null ? "not set" : "environment variable";
    }

    private static string? FromEnvironment()
    {
        // Checks process, then user, then machine scope; a blank value counts as unset.
        foreach (var target in new[]
        {
            EnvironmentVariableTarget.Process,
            EnvironmentVariableTarget.User,
            EnvironmentVariableTarget.Machine
        })
        {
            var value = Environment.GetEnvironmentVariable(Variable, target);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
