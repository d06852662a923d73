/*
 * Two serializable enumerations, one of authentication modes and one of filter comparison
 * operators; members are numbered from zero in declaration order.
 */
namespace JaldaRel.Subscriptions
{       
    [System.Serializable]
    public enum FTAuthenticationMode
    {
        None,
        Forms,
        Windows,
        Custom,
        Server,
        Database
    }

    [System.Serializable]
    public enum FTFilterOperator
    {
        Equals,
        NotEquals,
        Greater,
        GreaterOrEquals,
        Less,
        LessOrEquals,
        Like,
        NotLike,
        IsNull,
        IsNotNull
    }
         
}
