/*
 * Builds an exception from a method name and RestSharp response.
 */
using System;
using RestSharp;

namespace OTRest.Client
{
    public delegate Exception ExceptionFactory(string methodName, IRestResponse response);
}
