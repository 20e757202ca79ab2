/*
 * Declares the calls a page makes to a microservice. Post, Put, Delete and Get come in overloads
 * that address the record by one key, by a dictionary of keys, by the input alone or not at all,
 * plus ChatHub variants that send caller-given headers. Each returns a WebApiResponse, and the
 * tests expect a failing call to come back as a message unless throwException is true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DALTATO.Integration.Dto;

namespace DALTATO.Integration
{
    public interface IIntegrationManager
    {
        /// <summary>
        /// The tests expect RequestTypeCode to go out as a header of that name.
        /// </summary>
        HeaderData HeaderData { get; set; }
        /// <summary>
        /// The tests expect the input as the JSON body, with Id 0 included for a new record. They
        /// also expect isSetRequestHeaderAndParameters to add the branch context headers and
        /// isGetPostManCollectionFile to record the call.
        /// </summary>
        Task<WebApiResponse<TOutput>> Post<TInput, TOutput>(string microServiceUrl, string module, TInput input, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        /// <summary>
        /// The tests expect the given headers to be sent with dbName and Culture decrypted, and no
        /// dbServer header added.
        /// </summary>
        Task<WebApiResponse<TOutput>> PostForChatHub<TInput, TOutput>(string microServiceUrl, string module, TInput input, Dictionary<string, string> headersDictionary, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        /// <summary>
        /// The tests expect the keys to travel as query values and to see a key's value in the
        /// created record.
        /// </summary>
        Task<WebApiResponse<TOutput>> Post<TInput, TOutput>(string microServiceUrl, string module, TInput input, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        Task<WebApiResponse<TOutput>> Post<TOutput>(string microServiceUrl, string module, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        Task<WebApiResponse<TOutput>> Put<TInput, TOutput>(string microServiceUrl, string module, TInput input, object key, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        /// <summary>
        /// Without a key, the tests expect the record to be found by the Id inside input.
        /// </summary>
        Task<WebApiResponse<TOutput>> Put<TInput, TOutput>(string microServiceUrl, string module, TInput input, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        Task<WebApiResponse<TOutput>> Delete<TOutput>(string microServiceUrl, string module, object key, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        /// <summary>
        /// The tests expect the number of removed records as the answer, where the single-key form
        /// answers true.
        /// </summary>
        Task<WebApiResponse<TOutput>> Delete<TOutput>(string microServiceUrl, string module, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        /// <summary>
        /// The key is appended to the module path, as in GET .../branch/1.
        /// </summary>
        Task<WebApiResponse<TOutput>> Get<TOutput>(string microServiceUrl, string module, object key, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        Task<WebApiResponse<TOutput>> GetForChatHub<TOutput>(string microServiceUrl, string module, object key, Dictionary<string, string> headersDictionary, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        Task<WebApiResponse<TOutput>> Get<TOutput>(string microServiceUrl, string module, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
        Task<WebApiResponse<TOutput>> Get<TOutput>(string microServiceUrl, string module, Dictionary<string, object> keys, bool isSetRequestHeaderAndParameters = true, bool isHandleNotSuccessResult = true, bool throwException = false, TimeSpan? clientTimeout = null, bool isGetPostManCollectionFile = true);
    }
}
