/*
 * Wraps the identity server client for per-user OpenAPI clients. Every client id is the fixed
 * prefix joined to the user id, so lookup, secret listing and secret creation all resolve the same
 * client that the create method registered. The user methods pass straight through, except that
 * user creation reads the new user back by email.
 */
using IdentityServer.Client;
using IdentityServer.Client.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZonedDateTime;

namespace valdaRia.Core.Application.Services
{

     public class IdentityServerService : IIdentityServerService
     {
          private const string clientIdPrefix = "valdaRia-";
          private readonly IIdentityServerClient identityServerClient;

          public IdentityServerService(IIdentityServerClient identityServerClient)
          {
               this.identityServerClient = identityServerClient;
          }

          /// <summary>
          /// Does nothing when no client exists for the user. Otherwise the secret is stored
          /// against the client id the server returned, with the current time as its description.
          /// </summary>
          public async Task AddOpenApiClientSecretAsync(string userId, string secretValue)
          {
               var client = await identityServerClient.GetClient(CreateClientId(userId));
               if (client == null)
                    return;
               var input = new SaveClientSecretModel
               {
                    ClientId = client.ClientId,
                    Type = "SharedSecret",
                    Value = secretValue,
                    Description = ZonedDateTimeHelper.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Hash = 0,
               };
               await identityServerClient.AddClientSecret(input, client.ClientId);

          }

          public async Task<ResponseClientViewModel> CreateOpenApiClientAsync(string companyCode, string userId)
          {
               // The client name uses the same prefix with the company code, so company "C01" and
               // user "u7" give id "valdaRia-u7" and name "valdaRia-C01".
               return await identityServerClient.AddClient(new ClientViewModel()
               {
                    ClientId = CreateClientId(userId),
                    ClientName = CreateClientId(companyCode),
                    ClientType = 0,
               });
          }

          private static string CreateClientId(string userId)
          {
               return clientIdPrefix + userId;
          }

          public async Task<List<ClientSecretModel>> GetOpenApiClientSecrets(string userId)
          {
               return await identityServerClient.GetClientSecrets(CreateClientId(userId));
          }

          public Task<ResponseClientViewModel> GetOpenApiClient(string userId)
          {
               return identityServerClient.GetClient(CreateClientId(userId));
          }

          public async Task<UserViewModel> GetUserByEmail(string email)
          {
               return await identityServerClient.GetUserDetail(email);
          }

          public async Task<UserViewModel> CreateNewUser(RegisterUserViewModel user)
          {
               await identityServerClient.CreateUser(user);
               // The result comes from a second lookup by email, not from the create call.
               return await identityServerClient.GetUserDetail(user.Email);
          }
     }
}
