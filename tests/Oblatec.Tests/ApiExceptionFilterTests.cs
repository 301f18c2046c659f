/*
 * Checks how ApiExceptionFilterAttribute turns exceptions into HTTP answers. It runs the filter
 * directly on a hand-built ExceptionContext rather than through a request. Each test reads the
 * resulting JsonResult's status code and body, which must be a JSON array whose first item holds
 * the error's code, message and hint. The shared OblatecFactory fixture only supplies a service
 * scope for the fake HTTP context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatec.Core.Common;
using Oblatec.Web.Infrastructure;
using Xunit;

namespace Oblatec.Tests
{
    public class ApiExceptionFilterTests : IClassFixture<OblatecFactory>
    {
        private readonly OblatecFactory _factory;

        public ApiExceptionFilterTests(OblatecFactory factory)
        {
            _factory = factory;
        }

        private (int status, JArray body) Filter(Exception exception)
        {
            // The fake context takes its services from a real application scope. The scope is
            // disposed when Filter returns.
            using var scope = _factory.Services.CreateScope();
            var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
            var context = new ExceptionContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>()) { Exception = exception };
            new ApiExceptionFilterAttribute().OnException(context);
            // The cast throws if the filter sets any other result type, and StatusCode.Value
            // throws if no status is set, so both are checked implicitly.
            var result = (JsonResult)context.Result;
            return (result.StatusCode.Value, JArray.FromObject(result.Value));
        }

        [Theory]
        [InlineData(ErrorCode.MissingHtml, 400)]
        [InlineData(ErrorCode.SecurityError, 403)]
        [InlineData(ErrorCode.NotFoundError, 404)]
        public void UserErrorsAnswerWithTheirStatusAndCodeMessageAndHint(ErrorCode code, int status)
        {
            // Each user error must keep its own status, for example NotFoundError giving 404, and
            // carry its code, message and hint unchanged.
            var (actual, body) = Filter(new UserMessageException(code, "Something is off.", "Do this."));
            Assert.Equal(status, actual);
            Assert.Equal(code, body[0].Value<JToken>("Code").ToObject<ErrorCode>());
            Assert.Equal("Something is off.", body[0].Value<string>("Message"));
            Assert.Equal("Do this.", body[0].Value<string>("Hint"));
        }

        [Fact]
        public void AConstraintViolationIsAClientErrorWithTheDatabaseCodeInTheHint()
        {
            // An in-memory SQLite database gives a real SqliteException without any files.
            using var connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE t (a INT NOT NULL); INSERT INTO t VALUES (NULL);";
            // Inserting NULL into a NOT NULL column raises SQLite's constraint error, code 19.
            var sqlite = Assert.Throws<SqliteException>(() => command.ExecuteNonQuery());

            // The database error is wrapped as an inner exception, so the filter must look past
            // the outer exception to find it.
            var (status, body) = Filter(new InvalidOperationException("saving failed", sqlite));
            Assert.Equal(400, status);
            Assert.Equal(ErrorCode.DatabaseError, body[0].Value<JToken>("code").ToObject<ErrorCode>());
            // The hint must begin with the database error code, here 19, the SQLite constraint
            // code.
            Assert.StartsWith("ErrorCode: 19", body[0].Value<string>("hint"));
        }

        [Fact]
        public void AnythingElseIsAServerError()
        {
            // An exception that is neither a user error nor wraps a database error gives 500. The
            // body holds exactly one item carrying the exception's message.
            var (status, body) = Filter(new InvalidOperationException("broken"));
            Assert.Equal(500, status);
            Assert.Equal("broken", body.Single().Value<string>("message"));
        }
    }
}
