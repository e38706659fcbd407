/*
 * Maps the SecurityTranImportBuffer table to an Entity Framework Core keyless entity whose
 * properties form one flat row of an imported security transaction. Nested source fields appear as
 * underscore-joined column names such as brokerageDetail_securityDetail_cusip, and each Column
 * attribute binds a property to its exact column. Every property is a string or a nullable value,
 * so any field can be missing in a row. Three more nullable columns, Processed, SecurityTranId and
 * FinTranId, sit after the imported fields.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace portBE.Models
{
    /// <summary>
    /// With no key, EF Core never tracks these rows, so it can query them but cannot insert, update
    /// or delete them through SaveChanges.
    /// </summary>
    [Keyless]
    [Table("SecurityTranImportBuffer")]
    public class SecurityTranImportBuffer
    {
        /// <summary>
        /// StringLength caps this text at 50 characters for model validation and the schema, while
        /// the account number and type below allow 20.
        /// </summary>
        [Column("acctName")]
        [StringLength(50)]
        public string AcctName { get; set; }
        
        [Column("acctNum")]
        [StringLength(20)]
        public string AcctNum { get; set; }
        
        [Column("acctType")]
        [StringLength(20)]
        public string AcctType { get; set; }
        
        /// <summary>
        /// Amount is SQL money mapped to decimal, but the amtDetail_* amounts below are double, so
        /// combining them in C# needs an explicit cast.
        /// </summary>
        [Column("amount", TypeName = "money")]
        public decimal? Amount { get; set; }
        
        [Column("amtDetail_commission")]
        public double? AmtDetailCommission { get; set; }
        
        [Column("amtDetail_fee")]
        public double? AmtDetailFee { get; set; }
        
        [Column("amtDetail_interest")]
        public double? AmtDetailInterest { get; set; }
        
        [Column("amtDetail_net")]
        public double? AmtDetailNet { get; set; }
        
        [Column("amtDetail_price")]
        public double? AmtDetailPrice { get; set; }
        
        [Column("amtDetail_shares")]
        public double? AmtDetailShares { get; set; }
        
        [Column("autoTxnDesc")]
        [StringLength(255)]
        public string AutoTxnDesc { get; set; }
        
        [Column("brokerageDetail_brokerageAccountType")]
        [StringLength(255)]
        public string BrokerageDetailBrokerageAccountType { get; set; }
        
        [Column("brokerageDetail_dateDetail")]
        [StringLength(255)]
        public string BrokerageDetailDateDetail { get; set; }
        
        /// <summary>
        /// A nullable bool has three states, and null is distinct from false, so any check on it
        /// must handle all three.
        /// </summary>
        [Column("brokerageDetail_dateDetail_isValidSettlementDate")]
        public bool? BrokerageDetailDateDetailIsValidSettlementDate { get; set; }
        
        /// <summary>
        /// TypeName datetime fixes the SQL type, so the settlement date keeps datetime precision of
        /// about 3 ms, not datetime2 precision.
        /// </summary>
        [Column("brokerageDetail_dateDetail_settlementDate", TypeName = "datetime")]
        public DateTime? BrokerageDetailDateDetailSettlementDate { get; set; }
        
        /// <summary>
        /// The property is spelled differently from the column OSISymbolType, and the Column
        /// attribute, not the property name, picks the column.
        /// </summary>
        [Column("brokerageDetail_securityDetail_OSISymbolType")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailOsisymbolType { get; set; }
        
        [Column("brokerageDetail_securityDetail_assetClass")]
        public double? BrokerageDetailSecurityDetailAssetClass { get; set; }
        
        [Column("brokerageDetail_securityDetail_collateralIndicator")]
        public bool? BrokerageDetailSecurityDetailCollateralIndicator { get; set; }
        
        [Column("brokerageDetail_securityDetail_cusip")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailCusip { get; set; }
        
        [Column("brokerageDetail_securityDetail_floorTradingSymbol")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailFloorTradingSymbol { get; set; }
        
        [Column("brokerageDetail_securityDetail_floorTradingSymbolDesc")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailFloorTradingSymbolDesc { get; set; }
        
        [Column("brokerageDetail_securityDetail_mmrIndicator")]
        public bool? BrokerageDetailSecurityDetailMmrIndicator { get; set; }
        
        [Column("brokerageDetail_securityDetail_quotableSecurityInd")]
        public bool? BrokerageDetailSecurityDetailQuotableSecurityInd { get; set; }
        
        [Column("brokerageDetail_securityDetail_quoteText")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailQuoteText { get; set; }
        
        [Column("brokerageDetail_securityDetail_secType")]
        public double? BrokerageDetailSecurityDetailSecType { get; set; }
        
        [Column("brokerageDetail_securityDetail_securityDesc")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailSecurityDesc { get; set; }
        
        [Column("brokerageDetail_securityDetail_securityId")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailSecurityId { get; set; }
        
        [Column("brokerageDetail_securityDetail_symbol")]
        [StringLength(255)]
        public string BrokerageDetailSecurityDetailSymbol { get; set; }
        
        [Column("brokerageDetail_txnAttribute")]
        [StringLength(255)]
        public string BrokerageDetailTxnAttribute { get; set; }
        
        [Column("brokerageDetail_txnAttribute_txnTypNum")]
        [StringLength(255)]
        public string BrokerageDetailTxnAttributeTxnTypNum { get; set; }
        
        [Column("date", TypeName = "datetime")]
        public DateTime? Date { get; set; }
        
        [Column("isDeposit")]
        public bool? IsDeposit { get; set; }
        
        /// <summary>
        /// This is held as a double, so order numbers above 2^53 (9,007,199,254,740,992) cannot all
        /// be stored exactly.
        /// </summary>
        [Column("orderNumber")]
        public double? OrderNumber { get; set; }
        
        [Column("symbol")]
        [StringLength(255)]
        public string Symbol { get; set; }
        
        [Column("txnDescription")]
        [StringLength(255)]
        public string TxnDescription { get; set; }

        /// <summary>
        /// These three columns have no key or relationship attributes, so EF Core treats
        /// SecurityTranId and FinTranId only as plain nullable integers.
        /// </summary>
        [Column("processed")]
        public bool? Processed { get; set; }

        [Column("securityTranId")]
        public int? SecurityTranId { get; set; }

        [Column("finTranId")]
        public int? FinTranId { get; set; }
    }
}
