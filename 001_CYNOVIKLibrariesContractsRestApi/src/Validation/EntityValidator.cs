using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Contracts.RestApi.Validation
{
    internal class EntityValidator<T> where T : class
    {
        /// <summary>
        /// Validates the specified entity.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <returns></returns>
        public EntityValidationResult Validate(T entity)
        {
            // Storage for the validation results.
            var _results = new List<ValidationResult>();

            // Validation context
            ValidationContext _context = new ValidationContext(entity, null, null);

            // True checks every attribute, including StringLength, not only Required. The bool
            // result is ignored because the errors are read from _results. Nested objects are not
            // validated.
            Validator.TryValidateObject(entity, _context, _results, true);

            return new EntityValidationResult(_results);
        }
    }
}
