namespace CYNOVIK.Libraries.Contracts.RestApi.Log
{
    /// <summary>
    /// Ok is 0 and therefore the default, so a new LogReceipt reports Ok until Status is set.
    /// </summary>
    public enum LogReceiptStatus
    {
        //Kvittering på at LogEvent er modtaget og det er ikke i fejl.
        Ok = 0,

        //Kvitteringen på at LogEvent er modtaget og det er i fejl.
        Error = 1,

        // The names the Log API uses for the same two receipts.
        Success = Ok,
        Fail = Error
    }
}
