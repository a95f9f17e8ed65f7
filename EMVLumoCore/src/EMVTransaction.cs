namespace fi.zenleren.EMVLumoPayment
{
    /// <summary>
    /// Holds the transaction types EMVLumoAx casts its own to by number.
    /// </summary>
    public class EMVTransaction
    {
        public enum EMVTransactionTypes
        {
            Purchase = 0,
            CancelOrRefund = 1,
            CashWithdrawal = 2,
            Cashback = 3,
            Bonus = 6,
            SendTransactions = 8,
        }
    }
}
