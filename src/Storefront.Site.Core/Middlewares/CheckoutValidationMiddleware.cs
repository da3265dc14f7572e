/*
 * Runs before the checkout pages and makes sure each qualifying request carries a usable cart id
 * in the carrinho-id cookie. A missing or unparsable cookie gets a new id; an existing one is
 * looked up over GraphQL, replaced when that checkout is completed, and cloned when it belongs to
 * a customer other than the one signed in. Each new id is also stored in HttpContext.Items, which
 * the checkout request handler reads before the cookie, because a cookie set on the response is
 * not visible in the same request's cookies. Errors from these cart checks are logged and do not
 * stop the pipeline.
 */
using Microsoft.AspNetCore.Http;
using Storefront.Shared.Models;
using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.DTOs.Graph;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Middlewares;

public class CheckoutValidationMiddleware
{
    private readonly RequestDelegate _next;

    public CheckoutValidationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// The services are taken as InvokeAsync parameters, so ASP.NET Core resolves them per request
    /// rather than once for the middleware.
    /// </summary>
    public async Task InvokeAsync(
        HttpContext context,
        IGraphQlClient graphqlClient,
        ICustomerAuthRepository customerAuthRepository,
        IStore store)
    {
        try
        {
            if (IsHtmlRequest())
            {
                // Verifica se tem um carrinho-id no cookie
                if (!context.Request.Cookies.TryGetValue("carrinho-id", out var cookieValue) ||
                    string.IsNullOrEmpty(cookieValue) ||
                    !Guid.TryParse(cookieValue, out var checkoutId))
                {
                    // Cria um novo carrinho-id e salva no cookie
                    CreateNewCart();
                }
                else
                {
                    // Verifica se o carrinho já foi finalizado ou pertence a outro cliente
                    await ValidateExistingCart(checkoutId);
                }
            }
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Erro no CheckoutValidationMiddleware");
        }

        await _next(context);
        return;

        // Qualifies a request only when checkout is on: a local store needs a checkout page, a
        // hosted one the StorefrontCheckout flag. Snippet, favicon, live-reload and localstatic
        // paths are skipped, so they never create or swap a cart.
        bool IsHtmlRequest()
        {
            if (store.IsLocal)
            {
                if (!store.HasCheckoutPage())
                {
                    return false;
                }
            }
            else
            {
                if (!store.StorefrontCheckout)
                {
                    return false;
                }
            }

            // Trimming slashes makes "/snippet/" compare as "snippet".
            var path = context.Request.Path.ToString().Trim('/');
            return path is not "snippet"
                and not "snippet/multi"
                and not "favicon.ico"
                and not "__livereload"
                and not "__livereloadscript"
                && !path.StartsWith("localstatic");
        }

        void CreateNewCart()
        {
            var newCartId = Guid.NewGuid();
            CreateCartCookie(newCartId);
        }

        void CreateCartCookie(Guid cookieValue)
        {
            // Deleting before appending clears any older cookie, then sets a new one on the root
            // path that client scripts can read (HttpOnly is false). The id is also kept for this
            // request, so the checkout page uses the same cart.
            context.Items["carrinho-id"] = cookieValue;
            context.Response.Cookies.Delete("carrinho-id");
            // Locally the domain is left unset, so the browser ties the cookie to the exact host.
            context.Response.Cookies.Append("carrinho-id", cookieValue.ToString(), new CookieOptions
            {
                Path = "/",
                Secure = true,
                HttpOnly = false,
                Domain = store.IsLocal
                    ? null
                    : store.CookieDomain
            });
        }

        async Task ValidateExistingCart(Guid checkoutId)
        {
            // Carrega os dados resumidos do checkout
            const string query = """

                                    query CheckoutLite($checkoutId: Uuid!) {
                                            checkoutLite(checkoutId: $checkoutId) {
                                            completed
                                            customerId
                                        }
                                    }
                                
                                """;
            // The anonymous object's checkoutId property supplies the query's $checkoutId
            // variable.
            var result = await graphqlClient.ExecuteAsync<CheckoutLiteData>(query, new { checkoutId });

            // When the lookup fails or finds nothing, the existing cookie is kept as it is.
            if (result.IsFailed || result.Content?.Data?.Checkout == null)
            {
                return;
            }

            var checkoutLite = result.Content.Data.Checkout;

            // Se o checkout foi finalizado, cria um novo
            if (checkoutLite.Completed)
            {
                // A completed checkout gets a fresh id, overwriting the cookie, and no further
                // checks run.
                CreateNewCart();
                return;
            }

            // Se tem cliente associado, valida se é o cliente atual
            if (checkoutLite.CustomerId == null)
            {
                return;
            }

            // Verificar se o usuário está logado
            if (!context.Request.Cookies.TryGetValue("sf_customer_access_token", out var accessToken) ||
                string.IsNullOrEmpty(accessToken))
            {
                return;
            }

            // Carrega dados do usuário logado
            var customerAccessToken = await customerAuthRepository.GetCustomerAccessToken(accessToken);

            // An unknown token or a matching customer keeps the cart; only a cart owned by another
            // customer goes on to be cloned.
            if (customerAccessToken == null ||
                checkoutLite.CustomerId == customerAccessToken.UsuarioId)
            {
                return;
            }

            // Clona o checkout para o cliente atual

            const string queryMutation = """

                                                    mutation CheckoutClone($checkoutId: Uuid!) {
                                                      checkoutClone(checkoutId: $checkoutId) {
                                                        checkoutId
                                                      }
                                                    }
                                                
                                """;

            var checkoutClone = await graphqlClient
                .ExecuteAsync<CheckoutCloneData>(queryMutation, new { checkoutId });

            // CheckoutId is a non-nullable Guid, so this null test only catches a missing
            // checkoutClone object; on failure the old cookie stays.
            if (!checkoutClone.IsSuccess ||
                checkoutClone.Content?.Data?.Checkout?.CheckoutId == null)
            {
                return;
            }

            // Atualiza o cookie com o novo carrinho
            CreateCartCookie(checkoutClone.Content.Data.Checkout.CheckoutId);
        }
    }
}

// Modelos auxiliares

public class CheckoutLiteData
{
    [JsonPropertyName("checkoutLite")]
    public CheckoutLite? Checkout { get; set; }

    public class CheckoutLite
    {
        [JsonPropertyName("completed")]
        public bool Completed { get; set; }

        /// <summary>
        /// Nullable so an anonymous cart deserializes as null, which the validation reads as having
        /// no owner.
        /// </summary>
        [JsonPropertyName("customerId")]
        public long? CustomerId { get; set; }
    }
}

public class CheckoutCloneData
{
    [JsonPropertyName("checkoutClone")]
    public CheckoutClone? Checkout { get; set; }

    public class CheckoutClone
    {
        /// <summary>
        /// Becomes the new carrinho-id value when the clone succeeds.
        /// </summary>
        [JsonPropertyName("checkoutId")]
        public Guid CheckoutId { get; set; }
    }
}
