/*
 * Runs data-annotation validation on an object and turns the results into LogReceiptErrorMessage
 * items, one for each member name of each failed result. ValidateEntity wraps EntityValidator.
 * ValidateItem puts a null check in front of it and flattens the results.
 */
using System.Collections.Generic;
using CYNOVIK.Libraries.Contracts.RestApi.Log;

namespace CYNOVIK.Libraries.Contracts.RestApi.Validation
{
    internal class ValidationHelper
    {
        /// <summary>
        /// Validates an entity.
        /// </summary>
        /// <typeparam name="T">Entity type.</typeparam>
        /// <param name="entity">Entity object.</param>
        /// <returns>EntityValidationResult object.</returns>
        internal static EntityValidationResult ValidateEntity<T>(T entity) where T : class
        {
            var _validator = new EntityValidator<T>();
            return _validator.Validate(entity);
        }

        internal static List<LogReceiptErrorMessage> ValidateItem<T>(T data) where T : class
        {
            var errorMessages = new List<LogReceiptErrorMessage>();

            // A null object gives a single error and skips the annotation checks, so callers
            // always get a list back, never null.
            if (data == null)
            {
                errorMessages.Add(new LogReceiptErrorMessage
                {
                    Title = "No object was posted",
                    Message = "The posted (PUT/POST) object is missing or badly formatted!"
                });
                return errorMessages;
            }

            var result = ValidateEntity(data);
            if (result.HasError)
            {
                foreach (var error in result.Errors)
                {
                    // A result naming two members yields two messages with the same text, and a
                    // result naming no members yields none.
                    foreach (var memberName in error.MemberNames)
                    {
                        errorMessages.Add(new LogReceiptErrorMessage
                        {
                            Title = memberName,
                            Message = error.ErrorMessage,
                        });
                    }
                }
            }
            return errorMessages;
        }
    }
}
