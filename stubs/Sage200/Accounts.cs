// Stand-in for Sage 200: accounts, nominal and tax codes, warehouses and stock items, read from the
// active company's database.
using System.Collections.Generic;
using System.Linq;
using Sage.Common.Data;
using Sage.ObjectStore;
using static Sage.Common.Data.CompanyDatabase;

namespace Sage.Common.Collections.Generic
{
    public class ItemCollection<T> : List<T>
    {
        public T First => Count > 0 ? this[0] : default(T);

        public void Empty()
        {
            Clear();
        }

        /// <summary>
        /// Keeps only the items that the query's filters match.
        /// </summary>
        public void Find(Query query)
        {
            var matches = this.Where(item => query.Filters.Match(item)).ToList();
            Clear();
            AddRange(matches);
        }
    }
}

namespace Sage.Accounting.OrderProcessing
{
    public enum LineTypeEnum { LineTypeStandard = 0, LineTypeReturn = 1, LineTypePartDelivery = 2, LineTypePartReturn = 3 }
}

namespace Sage.Accounting.SalesLedger
{
    public class Customer
    {
        internal long Id { get; set; }
        public string AccountNumber { get; internal set; }
        public string Name { get; internal set; }
    }

    public class CustomerFactory
    {
        public static CustomerFactory Factory { get; } = new CustomerFactory();

        /// <summary>
        /// The customer with that account number, or null.
        /// </summary>
        public Customer Fetch(string account_number)
        {
            var row = SelectFirst("SELECT * FROM SLCustomerAccount WHERE CustomerAccountNumber = @p0", account_number);
            return row == null ? null : new Customer { Id = ToLong(row["SLCustomerAccountID"]), AccountNumber = ToText(row["CustomerAccountNumber"]), Name = ToText(row["CustomerAccountName"]) };
        }
    }
}

namespace Sage.Accounting.PurchaseLedger
{
    public class Supplier
    {
        internal long Id { get; set; }
        public string AccountNumber { get; internal set; }
        public string Name { get; internal set; }
    }

    public class SupplierFactory
    {
        public static SupplierFactory Factory { get; } = new SupplierFactory();

        /// <summary>
        /// The supplier with that account number, or null.
        /// </summary>
        public Supplier Fetch(string account_number)
        {
            var row = SelectFirst("SELECT * FROM PLSupplierAccount WHERE SupplierAccountNumber = @p0", account_number);
            return row == null ? null : new Supplier { Id = ToLong(row["PLSupplierAccountID"]), AccountNumber = ToText(row["SupplierAccountNumber"]), Name = ToText(row["SupplierAccountName"]) };
        }
    }
}

namespace Sage.Accounting.NominalLedger
{
    public class NominalSpecification
    {
        public string AccountNumber { get; internal set; }
        public string CostCentre { get; internal set; }
        public string Department { get; internal set; }
    }

    public class NominalSpecificationFactory
    {
        public static NominalSpecificationFactory Factory { get; } = new NominalSpecificationFactory();

        public NominalSpecification CreateNew(string account_number, string cost_centre, string department)
        {
            return new NominalSpecification { AccountNumber = account_number, CostCentre = cost_centre ?? "", Department = department ?? "" };
        }
    }

    public class NominalCode
    {
        public string AccountNumber { get; internal set; }
        public string CostCentre { get; internal set; }
        public string Department { get; internal set; }
        public string Name { get; internal set; }
    }

    public class NominalCodes
    {
        /// <summary>
        /// The nominal account with the specification's number, cost centre and department, or null.
        /// </summary>
        public NominalCode FindNominalCode(NominalSpecification specification)
        {
            var row = SelectFirst("SELECT * FROM NLNominalAccount WHERE AccountNumber = @p0 AND AccountCostCentre = @p1 AND AccountDepartment = @p2",
                specification.AccountNumber, specification.CostCentre, specification.Department);
            return row == null ? null : new NominalCode { AccountNumber = ToText(row["AccountNumber"]), CostCentre = ToText(row["AccountCostCentre"]), Department = ToText(row["AccountDepartment"]), Name = ToText(row["AccountName"]) };
        }
    }

    public class NominalCodesFactory
    {
        public static NominalCodesFactory Factory { get; } = new NominalCodesFactory();

        public NominalCodes CreateNew()
        {
            return new NominalCodes();
        }
    }
}

namespace Sage.Accounting.TaxModule
{
    public class TaxCode
    {
        public short Code { get; internal set; }
        public string Name { get; internal set; }
        public decimal TaxRate { get; internal set; }
    }

    public class TaxCodeFactory
    {
        public static TaxCodeFactory Factory { get; } = new TaxCodeFactory();

        /// <summary>
        /// The tax code with that number, or null.
        /// </summary>
        public TaxCode FetchTaxCodeWithCode(short code)
        {
            var row = SelectFirst("SELECT * FROM SYSTaxRate WHERE Code = @p0", code);
            return row == null ? null : new TaxCode { Code = (short)ToLong(row["Code"]), Name = ToText(row["Name"]), TaxRate = ToDecimal(row["TaxRate"]) };
        }
    }
}

namespace Sage.Accounting.Stock
{
    public class DbKey
    {
        private readonly long _value;

        internal DbKey(long value)
        {
            _value = value;
        }

        public long GetDbKey() => _value;
    }

    public class Warehouse
    {
        public DbKey PrimaryKey { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>
    /// All the company's warehouses; Find narrows them to a query's filters.
    /// </summary>
    public class Warehouses : Sage.Common.Collections.Generic.ItemCollection<Warehouse>
    {
        public Warehouses()
        {
            AddRange(Select("SELECT * FROM Warehouse ORDER BY WarehouseID").Select(row => new Warehouse { PrimaryKey = new DbKey(ToLong(row["WarehouseID"])), Name = ToText(row["Name"]) }));
        }
    }

    public class StockItem
    {
        public string Code { get; internal set; }
    }
}
