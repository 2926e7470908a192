namespace Galdabex.Uranus.Framework.Exception
{
    /// <summary>
    /// policy to used depending on the layer
    /// </summary>
    public enum LayerPolicy
    {
        /// <summary>
        /// Default policy
        /// </summary>
        [PolicyValue("Default")]
        Default = 0,

        /// <summary>
        /// User interface policy
        /// </summary>
        [PolicyValue("PolicyUi")]
        UserInterface = 1,

        /// <summary>
        /// Business logic policy
        /// </summary>
        [PolicyValue("PolicyBll")]
        BusinessLogic = 2,

        /// <summary>
        /// Data access policy
        /// </summary>
        [PolicyValue("PolicyDal")]
        DataAccess = 3
    }
}
