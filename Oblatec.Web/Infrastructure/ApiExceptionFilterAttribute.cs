/*
 * Turns an exception thrown by an API action into a JSON list of error entries with a matching
 * HTTP status, and reports the exception to Application Insights. A UserMessageException gives one
 * entry per message with status chosen from its code. An exception whose direct inner exception is
 * a SQL Server or SQLite error goes through GetDatabaseErrorResult. Anything else gives a single
 * Unknown entry with status 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ApplicationInsights;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Oblatec.Core.Common;

namespace Oblatec.Web.Infrastructure
{
    public class ApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            JsonResult jsonResult = null;

            if (context.Exception is UserMessageException)
            {
                var exception = context.Exception as UserMessageException;
                 // For messages "A" and "B", the body is two entries that share Code and Hint and
                 // differ only in Message; an empty Messages list gives an empty array.
                 jsonResult = new JsonResult(
                exception.Messages.Select(x =>
                    new
                    {
                        exception.Code,
                        Message = x,
                        exception.Hint
                    })
                );
                // Only SecurityError (403) and NotFoundError (404) have their own statuses; every
                // other code is reported as 400.
                switch (exception.Code)
                {
                    case ErrorCode.SecurityError:
                        {
                            jsonResult.StatusCode = StatusCodes.Status403Forbidden;
                            break;
                        }
                    case ErrorCode.NotFoundError:
                        {
                            jsonResult.StatusCode = StatusCodes.Status404NotFound;
                            break;
                        }
                    default:
                        {
                            jsonResult.StatusCode = StatusCodes.Status400BadRequest;
                            break;
                        }
                }
            }
            else if (context.Exception.InnerException != null && (context.Exception.InnerException is SqlException || context.Exception.InnerException is SqliteException))
            {
                // Only the direct inner exception is checked, so a database error wrapped two
                // levels deep takes the 500 branch below.
                jsonResult = GetDatabaseErrorResult(context.Exception);
            }
            else
            {
                // The exception's own message goes to the client unchanged, with an empty hint.
                jsonResult = new JsonResult(new List<object>()
                {
                    GetException(ErrorCode.Unknown, context.Exception.Message,"", context.Exception)
                });
                jsonResult.StatusCode = StatusCodes.Status500InternalServerError;
            }

            var properties = new Dictionary<string, string>();

            // Data values are turned into strings for telemetry; a null value stays null, and a key
            // whose text repeats another's keeps the last value.
            foreach (var key in context.Exception.Data.Keys)
            {
                properties[key.ToString()] = context.Exception.Data[key]?.ToString();
            }

            var telemetry = context.HttpContext.RequestServices.GetService<TelemetryClient>();
            // Every exception is tracked, whatever status the response gets, together with the
            // Data properties built above.
            telemetry.TrackException(context.Exception, properties);

            // Setting Result makes this JSON the response MVC writes for the failed action.
            context.Result = jsonResult;
        }

        /// <summary>
        /// The message comes from the inner exception, and the status stays 500 unless a known
        /// constraint-type error lowers it to 400.
        /// </summary>
        private JsonResult GetDatabaseErrorResult(Exception exception)
        {
            var message = exception.InnerException.Message;
            var statusCode = StatusCodes.Status500InternalServerError;
            var errorHint = string.Empty;
            if (exception.InnerException is SqlException)
            {
                var sqlError = exception.InnerException as SqlException;
                // A SqlException with Number 2627 gives 400 and the hint "ErrorCode: 2627 (...)";
                // Number 547 stays 500 with the same kind of hint.
                if (sqlError.Number == 2601 || sqlError.Number == 2627)
                {
                    statusCode = StatusCodes.Status400BadRequest;
                }
                errorHint = $"ErrorCode: {sqlError.Number} (https://technet.microsoft.com/en-us/library/cc645603(v=sql.105).aspx)";
            }
            else if (exception.InnerException is SqliteException)
            {
                var sqlError = exception.InnerException as SqliteException;
                // A SQLite error whose code equals SQLITE_CONSTRAINT is answered with 400; any
                // other code keeps 500.
                if (sqlError.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
                {
                    statusCode = StatusCodes.Status400BadRequest;
                }
                errorHint = $"ErrorCode: {sqlError.SqliteErrorCode} (https://www.sqlite.org/c3ref/c_abort.html)";
            }

            // The body is always a one-entry list with code DatabaseError.
            var jsonResult = new JsonResult(new List<object>() {GetException(ErrorCode.DatabaseError, message, errorHint, exception)});

            jsonResult.StatusCode = statusCode;

            return jsonResult;
        }

        /// <summary>
        /// Builds the lowercase code, message and hint entry used by the database and unknown
        /// branches.
        /// </summary>
        private object GetException(ErrorCode code, string message, string hint, Exception exception)
        {
            return new
            {
                code,
                message,
                hint
            };
        }

        public class ExceptionSummary
        {
            public string Message { get; set; }
            public string StackTrace { get; set; }
            public ExceptionSummary InnerException { get; set; }

            /// <summary>
            /// Copies the message and stack trace, then recurses once per inner exception, so the
            /// chain ends with a null InnerException.
            /// </summary>
            public ExceptionSummary(Exception exception)
            {
                this.Message = exception.Message;
                this.StackTrace = exception.StackTrace;
                if (exception.InnerException != null)
                {
                    this.InnerException = new ExceptionSummary(exception.InnerException);
                }
            }
        }
    }


}
