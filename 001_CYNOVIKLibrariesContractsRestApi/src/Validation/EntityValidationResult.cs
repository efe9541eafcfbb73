using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYNOVIK.Libraries.Contracts.RestApi.Validation
{
    /// <summary>
    /// Wraps the ValidationResult list. Errors is never null, so HasError can be read without a
    /// null check.
    /// </summary>
    public class EntityValidationResult
    {
        /// <summary>
        /// Gets the validation errors.
        /// </summary>
        /// <value>
        /// The validation errors.
        /// </value>
        public IList<ValidationResult> Errors { get; private set; }

        /// <summary>
        /// Returns true if there are validation errors.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance has errors; otherwise, <c>false</c>.
        /// </value>
        public bool HasError
        {
            get { return Errors.Count > 0; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EntityValidationResult" /> class.
        /// </summary>
        /// <param name="errors">The errors.</param>
        public EntityValidationResult(IList<ValidationResult> errors = null)
        {
            // A null argument becomes an empty list, so HasError returns false instead of
            // throwing.
            Errors = errors ?? new List<ValidationResult>();
        }
    }
}
