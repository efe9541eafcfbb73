namespace CYNOVIK.Libraries.Contracts.RestApi.Validation
{
    /// <summary>
    /// Validates any entity by its data annotations, for callers that validate without naming the
    /// entity's type.
    /// </summary>
    public static class EntityValidator
    {
        public static EntityValidationResult Validate<T>(T entity) where T : class
        {
            return new EntityValidator<T>().Validate(entity);
        }
    }
}
