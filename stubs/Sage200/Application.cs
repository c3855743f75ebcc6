// Stand-in for Sage 200: the application and its companies. Each company is a SQLite database file in
// the folder named by SAGE200_DATA (default: Sage200Data in the working directory); when the folder holds
// none, "Demo Company" is created from the seed script DemoCompany.sql.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Sage.Common.Data;

namespace Sage.Accounting
{
    public class Application : IDisposable
    {
        private Company _activeCompany;

        public IEnumerable Companies => Company.FindAll();

        /// <summary>
        /// Setting the active company opens its database for the factories.
        /// </summary>
        public Company ActiveCompany
        {
            get => _activeCompany;
            set
            {
                CompanyDatabase.Path = value.Path;
                _activeCompany = value;
            }
        }

        /// <summary>
        /// No server to reach: the company databases are local files, opened for each call.
        /// </summary>
        public void Connect()
        {
            Directory.CreateDirectory(Company.DataFolder);
        }

        public void Disconnect()
        {
            _activeCompany = null;
        }

        public void Dispose()
        {
            Disconnect();
        }
    }

    public class Company
    {
        internal const string DEMO_COMPANY = "Demo Company";

        public string Name { get; private set; }
        internal string Path { get; private set; }

        internal static string DataFolder => Environment.GetEnvironmentVariable("SAGE200_DATA") ?? System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Sage200Data");

        internal static Company[] FindAll()
        {
            Directory.CreateDirectory(DataFolder);
            if (!Directory.GetFiles(DataFolder, "*.db").Any())
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DemoCompany.sql"))
                using (var reader = new StreamReader(stream))
                {
                    CompanyDatabase.Create(System.IO.Path.Combine(DataFolder, DEMO_COMPANY + ".db"), reader.ReadToEnd());
                }
            }
            return Directory.GetFiles(DataFolder, "*.db").OrderBy(path => path)
                .Select(path => new Company { Name = System.IO.Path.GetFileNameWithoutExtension(path), Path = path }).ToArray();
        }
    }
}
