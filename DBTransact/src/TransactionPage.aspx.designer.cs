namespace DBTransact
{
    
    
    public partial class TransactionPage
    {
    }
}
