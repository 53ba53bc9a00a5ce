/*
 * Builds a SQL Server connection string from the configured server settings and the signed-in
 * session's company, and returns null until both are present. Options are read on each call, so
 * changes apply without a restart.
 */
using Valralin.TallySync.Core;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;

namespace Valralin.TallySync.Service;

/// <summary>
/// Builds the connection to the product's own database. The logged-in
/// company decides the name, so every company gets its own copy.
/// </summary>
public sealed class DatabaseTarget
{
    private readonly IOptionsMonitor<ServiceOptions> _options;
    private readonly AuthManager _auth;

    public DatabaseTarget(IOptionsMonitor<ServiceOptions> options, AuthManager auth)
    {
        _options = options;
        _auth = auth;
    }

    public bool Configured => !string.IsNullOrWhiteSpace(_options.CurrentValue.Database.Server);

    public string? DatabaseName
    {
        get
        {
            var company = _auth.Session?.CompanyId;
            if (string.IsNullOrEmpty(company))
            {
                return null;
            }

            var db = _options.CurrentValue.Database;
            // Keeps only letters and digits: company "AB-12 x" with prefix "TS_" gives "TS_AB12x".
            var safe = new string(company.Where(char.IsLetterOrDigit).ToArray());
            return db.NamePrefix + safe;
        }
    }

    public string? Build()
    {
        var db = _options.CurrentValue.Database;
        if (string.IsNullOrWhiteSpace(db.Server))
        {
            return null;
        }

        var name = DatabaseName;
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = db.Server.Trim(),
            InitialCatalog = name,
            UserID = db.User,
            Password = db.Password,
            Encrypt = db.Encrypt,
            TrustServerCertificate = db.TrustServerCertificate,
            ConnectTimeout = 30,
            ApplicationName = "Valralin TallySync"
        };

        // Registers the server, database and login with Redactor on every build so later messages
        // naming them are scrubbed.
        Redactor.Set(db.Server, name, db.User);
        return builder.ConnectionString;
    }
}
