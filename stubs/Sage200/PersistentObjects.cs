// Stand-in for Sage 200: one persistent object type for each table that the stand-in keeps.
using Sage.ObjectStore;

namespace Sage.Accounting.PersistentObjects
{
    [PersistentObject(TableName = "SLCustomerAccount")] public class PersistentSLCustomerAccount : PersistentObject { }
    [PersistentObject(TableName = "PLSupplierAccount")] public class PersistentPLSupplierAccount : PersistentObject { }
    [PersistentObject(TableName = "PLPendSupplierAccount")] public class PersistentPLPendSupplierAccount : PersistentObject { }
    [PersistentObject(TableName = "NLNominalAccount")] public class PersistentNLNominalAccount : PersistentObject { }
    [PersistentObject(TableName = "SYSTaxRate")] public class PersistentSYSTaxRate : PersistentObject { }
    [PersistentObject(TableName = "Warehouse")] public class PersistentWarehouse : PersistentObject { }
    [PersistentObject(TableName = "StockItem")] public class PersistentStockItem : PersistentObject { }
    [PersistentObject(TableName = "POPOrderReturn")] public class PersistentPOPOrderReturn : PersistentObject { }
    [PersistentObject(TableName = "POPOrderReturnLine")] public class PersistentPOPOrderReturnLine : PersistentObject { }
    [PersistentObject(TableName = "POPGoodsReceived")] public class PersistentPOPGoodsReceived : PersistentObject { }
    [PersistentObject(TableName = "POPSetting")] public class PersistentPOPSetting : PersistentObject { }
    [PersistentObject(TableName = "SLPostedCustomerTran")] public class PersistentSLPostedCustomerTran : PersistentObject { }
    [PersistentObject(TableName = "SLPendingBatch")] public class PersistentSLPendingBatch : PersistentObject { }
    [PersistentObject(TableName = "SLPendingBatchItem")] public class PersistentSLPendingBatchItem : PersistentObject { }
    [PersistentObject(TableName = "SLNominalAnalysis")] public class PersistentSLNominalAnalysis : PersistentObject { }
    [PersistentObject(TableName = "SLTaxAnalysis")] public class PersistentSLTaxAnalysis : PersistentObject { }
    [PersistentObject(TableName = "PLPostedSupplierTran")] public class PersistentPLPostedSupplierTran : PersistentObject { }
    [PersistentObject(TableName = "PLPendingBatch")] public class PersistentPLPendingBatch : PersistentObject { }
    [PersistentObject(TableName = "PLPendingBatchItem")] public class PersistentPLPendingBatchItem : PersistentObject { }
    [PersistentObject(TableName = "PLNominalAnalysis")] public class PersistentPLNominalAnalysis : PersistentObject { }
    [PersistentObject(TableName = "PLTaxAnalysis")] public class PersistentPLTaxAnalysis : PersistentObject { }
}
