// Stand-in for the nopCommerce host: payments, plug-ins, shopping cart, order totals, orders and order processing.
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string FileName { get; set; }
        public int DisplayOrder { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }

        public TPlugin Instance<TPlugin>(IServiceProvider serviceProvider) where TPlugin : class, IPlugin
        {
            var plugin = ActivatorUtilities.CreateInstance(serviceProvider, PluginType) as TPlugin;
            if (plugin != null)
                plugin.PluginDescriptor = this;
            return plugin;
        }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IPluginService
    {
        void AddPluginDescriptor(PluginDescriptor descriptor);
        IList<PluginDescriptor> GetPluginDescriptors(bool onlyInstalled = true);
        Task InstallPluginAsync(string systemName);
        Task UninstallPluginAsync(string systemName);
    }

    // The host registers the plug-ins it loaded; instances are made in the current request's scope.
    public class PluginService : IPluginService
    {
        private readonly List<PluginDescriptor> _descriptors = new();

        public void AddPluginDescriptor(PluginDescriptor descriptor)
        {
            lock (_descriptors)
                _descriptors.Add(descriptor);
        }

        public IList<PluginDescriptor> GetPluginDescriptors(bool onlyInstalled = true)
        {
            lock (_descriptors)
                return _descriptors.Where(d => !onlyInstalled || d.Installed).OrderBy(d => d.DisplayOrder).ToList();
        }

        private PluginDescriptor Get(string systemName) =>
            GetPluginDescriptors(false).FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase))
            ?? throw new NopException($"Plugin '{systemName}' is not loaded");

        public async Task InstallPluginAsync(string systemName)
        {
            var descriptor = Get(systemName);
            if (descriptor.Installed)
                return;
            await descriptor.Instance<IPlugin>(EngineContext.Current.Resolve<IServiceProvider>()).InstallAsync();
            descriptor.Installed = true;
        }

        public async Task UninstallPluginAsync(string systemName)
        {
            var descriptor = Get(systemName);
            if (!descriptor.Installed)
                return;
            await descriptor.Instance<IPlugin>(EngineContext.Current.Resolve<IServiceProvider>()).UninstallAsync();
            descriptor.Installed = false;
        }
    }
}

namespace Nop.Services.Payments
{
    public enum RecurringPaymentType
    {
        NotSupported = 0,
        Manual = 10,
        Automatic = 20
    }

    public enum PaymentMethodType
    {
        Unknown = 0,
        Standard = 10,
        Redirection = 15,
        Button = 20
    }

    public abstract class PaymentResultBase
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Dictionary<string, object> CustomValues { get; set; } = new();
    }

    public class ProcessPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResultBase
    {
    }

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    public class PaymentPluginManager : IPaymentPluginManager
    {
        private readonly IPluginService _pluginService;
        private readonly PaymentSettings _paymentSettings;
        private readonly IServiceProvider _serviceProvider;

        public PaymentPluginManager(IPluginService pluginService, PaymentSettings paymentSettings, IServiceProvider serviceProvider)
        {
            _pluginService = pluginService;
            _paymentSettings = paymentSettings;
            _serviceProvider = serviceProvider;
        }

        private IEnumerable<IPaymentMethod> LoadAll() =>
            _pluginService.GetPluginDescriptors()
                .Where(d => typeof(IPaymentMethod).IsAssignableFrom(d.PluginType))
                .Select(d => d.Instance<IPaymentMethod>(_serviceProvider));

        /// <summary>
        /// Any installed payment plug-in with a matching name is returned; the customer and storeId
        /// arguments are ignored in this stub, whereas nopCommerce uses them to filter plug-ins by
        /// the customer's roles and the store mapping.
        /// </summary>
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
            Task.FromResult(_pluginService.GetPluginDescriptors()
                .Where(d => typeof(IPaymentMethod).IsAssignableFrom(d.PluginType) && d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase))
                .Select(d => d.Instance<IPaymentMethod>(_serviceProvider)).FirstOrDefault());

        /// <summary>
        /// The customer and storeId arguments are ignored here as well, so this stub returns the
        /// same active methods for every customer and store, unlike nopCommerce, which applies
        /// customer-role and store restrictions.
        /// </summary>
        public Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0) =>
            Task.FromResult<IList<IPaymentMethod>>(LoadAll().Where(IsPluginActive).ToList());

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            paymentMethod?.PluginDescriptor != null
            && _paymentSettings.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase);
    }

    public interface IPaymentService
    {
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
        string SerializeCustomValues(ProcessPaymentRequest request);
        Dictionary<string, object> DeserializeCustomValues(Order order);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
    }

    public class PaymentService : IPaymentService
    {
        private readonly IPaymentPluginManager _paymentPluginManager;

        public PaymentService(IPaymentPluginManager paymentPluginManager) => _paymentPluginManager = paymentPluginManager;

        /// <summary>
        /// A non-negative fee is always rounded to two places, away from zero, whereas nopCommerce
        /// rounds only when the shopping cart settings ask it to round prices during calculation.
        /// </summary>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
        {
            if (string.IsNullOrEmpty(paymentMethodSystemName))
                return decimal.Zero;
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName);
            if (paymentMethod == null)
                return decimal.Zero;
            var fee = await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            return fee < decimal.Zero ? decimal.Zero : Math.Round(fee, 2, MidpointRounding.AwayFromZero);
        }

        public string SerializeCustomValues(ProcessPaymentRequest request)
        {
            if (request?.CustomValues == null || !request.CustomValues.Any())
                return null;
            return new XElement("CustomValues", request.CustomValues.Select(v =>
                new XElement("Value", new XAttribute("Key", v.Key), v.Value?.ToString() ?? string.Empty))).ToString(SaveOptions.DisableFormatting);
        }

        public Dictionary<string, object> DeserializeCustomValues(Order order)
        {
            if (string.IsNullOrWhiteSpace(order?.CustomValuesXml))
                return new Dictionary<string, object>();
            return XElement.Parse(order.CustomValuesXml).Elements("Value")
                .ToDictionary(e => (string)e.Attribute("Key"), e => (object)e.Value);
        }

        // a pending order of a redirection method may be paid again from its page, when the method allows it
        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            // Unlike nopCommerce, this stub does not check the payment settings' switch for
            // allowing payments to be re-posted, so only the payment method type, the order state
            // and the plug-in's own answer decide.
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            if (paymentMethod?.PaymentMethodType != PaymentMethodType.Redirection)
                return false;
            if (order.Deleted || order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus != PaymentStatus.Pending)
                return false;
            return await paymentMethod.CanRePostProcessPaymentAsync(order);
        }
    }
}

namespace Nop.Services.Orders
{
    public class PlaceOrderResult : PaymentResultBase
    {
        public Order PlacedOrder { get; set; }
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
        Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1);
        Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem);
        Task ClearShoppingCartAsync(Customer customer, int storeId);
    }

    public class ShoppingCartService : IShoppingCartService
    {
        private readonly IRepository<ShoppingCartItem> _cartRepository;
        private readonly IProductService _productService;
        private readonly ICustomerService _customerService;

        public ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IProductService productService, ICustomerService customerService)
        {
            _cartRepository = cartRepository;
            _productService = productService;
            _customerService = customerService;
        }

        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(customer == null ? new List<ShoppingCartItem>() : _cartRepository.Table
                .Where(i => i.CustomerId == customer.Id && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId))
                .OrderBy(i => i.Id).ToList());

        /// <summary>
        /// The checkoutAttributesXml and validateCheckoutAttributes arguments are ignored here,
        /// whereas nopCommerce checks the required checkout attributes when asked to validate them.
        /// In this stub only a mix of customers or stores and unavailable products give warnings.
        /// </summary>
        public async Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes)
        {
            var warnings = new List<string>();
            if (shoppingCart.Select(i => i.CustomerId).Distinct().Count() > 1 || shoppingCart.Select(i => i.StoreId).Distinct().Count() > 1)
                warnings.Add("The cart holds items of more than one customer or store.");
            foreach (var item in shoppingCart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                if (product == null || product.Deleted || !product.Published)
                    warnings.Add($"Product {item.ProductId} is no longer available.");
            }
            return warnings;
        }

        /// <summary>
        /// This stub checks only product availability, the minimum and maximum quantity and the
        /// customer. The attributes, the entered price, the rental dates, addRequiredProducts and
        /// the item id are ignored, so nopCommerce's stock, attribute, rental and price warnings
        /// never appear here.
        /// </summary>
        public async Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate = null, DateTime? rentalEndDate = null,
            int quantity = 1, bool addRequiredProducts = true, int shoppingCartItemId = 0)
        {
            var warnings = new List<string>();
            if (product == null || product.Deleted || !product.Published)
            {
                warnings.Add("Product is not available.");
                return warnings;
            }
            if (quantity <= 0)
                warnings.Add("Quantity should be positive.");
            if (quantity < product.OrderMinimumQuantity)
                warnings.Add($"The minimum quantity allowed for purchase is {product.OrderMinimumQuantity}.");
            if (quantity > product.OrderMaximumQuantity)
                warnings.Add($"The maximum quantity allowed for purchase is {product.OrderMaximumQuantity}.");
            if (customer == null || customer.Deleted || !customer.Active)
                warnings.Add("The customer cannot buy.");
            return await Task.FromResult(warnings);
        }

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await _productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }

        public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity = 1)
        {
            var existing = (await GetShoppingCartAsync(customer, shoppingCartType, storeId)).FirstOrDefault(i => i.ProductId == product?.Id);
            var warnings = await GetShoppingCartItemWarningsAsync(customer, shoppingCartType, product, storeId, null, decimal.Zero,
                quantity: (existing?.Quantity ?? 0) + quantity, shoppingCartItemId: existing?.Id ?? 0);
            if (warnings.Any())
                return warnings;
            if (existing != null)
            {
                existing.Quantity += quantity;
                existing.UpdatedOnUtc = DateTime.UtcNow;
                await _cartRepository.UpdateAsync(existing);
                return warnings;
            }
            await _cartRepository.InsertAsync(new ShoppingCartItem
            {
                CustomerId = customer.Id,
                StoreId = storeId,
                ProductId = product.Id,
                Quantity = quantity,
                ShoppingCartType = shoppingCartType,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            });
            return warnings;
        }

        public Task DeleteShoppingCartItemAsync(ShoppingCartItem shoppingCartItem) => _cartRepository.DeleteAsync(shoppingCartItem);

        public Task ClearShoppingCartAsync(Customer customer, int storeId) =>
            _cartRepository.DeleteAsync(i => i.CustomerId == customer.Id && i.StoreId == storeId && i.ShoppingCartType == ShoppingCartType.ShoppingCart);
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, IList<string> appliedDiscounts, IList<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    // No discounts, gift cards, reward points, shipping rates or taxes in this host: total = items + payment fee.
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        private readonly IProductService _productService;
        private readonly ICustomerService _customerService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IPaymentService _paymentService;

        public OrderTotalCalculationService(IProductService productService, ICustomerService customerService,
            IGenericAttributeService genericAttributeService, IPaymentService paymentService)
        {
            _productService = productService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _paymentService = paymentService;
        }

        public async Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = decimal.Zero;
            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                var unitPrice = item.CustomerEnteredPrice > decimal.Zero ? item.CustomerEnteredPrice : product?.Price ?? decimal.Zero;
                subTotal += Math.Round(unitPrice * item.Quantity, 2, MidpointRounding.AwayFromZero);
            }
            return subTotal;
        }

        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, IList<string> appliedDiscounts, IList<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            if (cart == null || !cart.Any())
                return (null, decimal.Zero, new List<string>(), new List<string>(), 0, decimal.Zero);
            var total = await GetShoppingCartSubTotalAsync(cart);
            if (usePaymentMethodAdditionalFee)
            {
                var customer = await _customerService.GetCustomerByIdAsync(cart[0].CustomerId);
                var paymentMethodSystemName = customer == null ? null
                    : await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
                total += await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            }
            return (Math.Round(total, 2, MidpointRounding.AwayFromZero), decimal.Zero, new List<string>(), new List<string>(), 0, decimal.Zero);
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (fee <= decimal.Zero)
                return decimal.Zero;
            if (!usePercentage)
                return fee;
            var (totalWithoutFee, _, _, _, _, _) = await GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false);
            return Math.Round((totalWithoutFee ?? decimal.Zero) * fee / 100m, 2, MidpointRounding.AwayFromZero);
        }
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
        Task<IList<Order>> GetAllOrdersAsync(int customerId = 0, int storeId = 0);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
            Task.FromResult(orderGuid == Guid.Empty ? null : _orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber) =>
            Task.FromResult(string.IsNullOrEmpty(customOrderNumber) ? null : _orderRepository.Table.FirstOrDefault(o => o.CustomOrderNumber == customOrderNumber));

        public Task<IList<Order>> GetAllOrdersAsync(int customerId = 0, int storeId = 0) =>
            Task.FromResult<IList<Order>>(_orderRepository.Table
                .Where(o => !o.Deleted && (customerId == 0 || o.CustomerId == customerId) && (storeId == 0 || o.StoreId == storeId))
                .OrderByDescending(o => o.CreatedOnUtc).ToList());

        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);
        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            Task.FromResult<IList<OrderItem>>(_orderItemRepository.Table.Where(i => i.OrderId == orderId).ToList());

        public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null) =>
            Task.FromResult<IList<OrderNote>>(_orderNoteRepository.Table
                .Where(n => n.OrderId == orderId && (displayToCustomer == null || n.DisplayToCustomer == displayToCustomer))
                .OrderByDescending(n => n.CreatedOnUtc).ThenByDescending(n => n.Id).ToList());

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<bool> CanRefundAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IPaymentService _paymentService;
        private readonly IProductService _productService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IWorkContext _workContext;
        private readonly IWebHelper _webHelper;
        private readonly OrderSettings _orderSettings;
        private readonly ShippingSettings _shippingSettings;

        public OrderProcessingService(IOrderService orderService, ICustomerService customerService, IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager, IPaymentService paymentService,
            IProductService productService, IGenericAttributeService genericAttributeService, IWorkContext workContext, IWebHelper webHelper,
            OrderSettings orderSettings, ShippingSettings shippingSettings)
        {
            _orderService = orderService;
            _customerService = customerService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _paymentPluginManager = paymentPluginManager;
            _paymentService = paymentService;
            _productService = productService;
            _genericAttributeService = genericAttributeService;
            _workContext = workContext;
            _webHelper = webHelper;
            _orderSettings = orderSettings;
            _shippingSettings = shippingSettings;
        }

        private Task AddOrderNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);
            var result = new PlaceOrderResult();
            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();

            var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            if (customer == null)
            {
                result.AddError("Customer is not set");
                return result;
            }
            if (_orderSettings.CheckoutDisabled)
                result.AddError("Checkout is disabled");
            if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
                result.AddError("Anonymous checkout is not allowed");

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            if (!cart.Any())
            {
                result.AddError("Cart is empty");
                return result;
            }
            foreach (var warning in await _shoppingCartService.GetShoppingCartWarningsAsync(cart,
                await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, processPaymentRequest.StoreId), true))
                result.AddError(warning);
            foreach (var item in cart)
                foreach (var warning in await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, item.ShoppingCartType,
                    await _productService.GetProductByIdAsync(item.ProductId), item.StoreId, item.AttributesXml, item.CustomerEnteredPrice,
                    item.RentalStartDateUtc, item.RentalEndDateUtc, item.Quantity, false, item.Id))
                    result.AddError(warning);
            if (!await ValidateMinOrderSubtotalAmountAsync(cart))
                result.AddError($"Minimum order sub-total amount is {_orderSettings.MinOrderSubtotalAmount:0.00}");
            if (!await ValidateMinOrderTotalAmountAsync(cart))
                result.AddError($"Minimum order total amount is {_orderSettings.MinOrderTotalAmount:0.00}");
            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            if (billingAddress == null)
                result.AddError("Billing address is not provided");
            var requiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
            if (requiresShipping && !_shippingSettings.AllowPickupInStore && customer.ShippingAddressId == null)
                result.AddError("Shipping address is not provided");

            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
            if (paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod))
                result.AddError("Payment method couldn't be loaded");
            if (!result.Success)
                return result;

            var subTotal = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart);
            var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, processPaymentRequest.PaymentMethodSystemName);
            var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            if (!orderTotal.HasValue)
            {
                result.AddError("Order total couldn't be calculated");
                return result;
            }
            processPaymentRequest.OrderTotal = orderTotal.Value;

            var paymentResult = orderTotal.Value == decimal.Zero
                ? new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid }
                : await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            if (!paymentResult.Success)
            {
                foreach (var error in paymentResult.Errors)
                    result.AddError($"Payment error: {error}");
                return result;
            }

            var currency = await _workContext.GetWorkingCurrencyAsync();
            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = billingAddress.Id,
                ShippingAddressId = requiresShipping ? customer.ShippingAddressId : null,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = paymentResult.NewPaymentStatus,
                ShippingStatus = requiresShipping ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CustomerCurrencyCode = currency?.CurrencyCode,
                CurrencyRate = currency?.Rate ?? 1,
                CustomerLanguageId = (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0,
                CustomerIp = _webHelper.GetCurrentIpAddress(),
                OrderSubtotalInclTax = subTotal,
                PaymentMethodAdditionalFeeInclTax = fee,
                OrderTotal = orderTotal.Value,
                CustomValuesXml = _paymentService.SerializeCustomValues(processPaymentRequest),
                PaidDateUtc = paymentResult.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : null,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _orderService.InsertOrderAsync(order);
            // The custom order number is always the order id here, whereas nopCommerce formats it
            // from the custom order number mask in the order settings.
            order.CustomOrderNumber = order.Id.ToString();
            if (order.PaymentStatus == PaymentStatus.Paid)
                order.OrderStatus = OrderStatus.Processing;
            await _orderService.UpdateOrderAsync(order);

            foreach (var item in cart)
            {
                var product = await _productService.GetProductByIdAsync(item.ProductId);
                var unitPrice = item.CustomerEnteredPrice > decimal.Zero ? item.CustomerEnteredPrice : product.Price;
                await _orderService.InsertOrderItemAsync(new OrderItem
                {
                    OrderItemGuid = Guid.NewGuid(),
                    OrderId = order.Id,
                    ProductId = item.ProductId,
                    Quantity = item.Quantity,
                    UnitPriceInclTax = unitPrice,
                    PriceInclTax = unitPrice * item.Quantity,
                    AttributesXml = item.AttributesXml
                });
            }
            await AddOrderNoteAsync(order, "Order placed");
            // Unlike nopCommerce, placing an order here adjusts no inventory, queues no
            // notification messages and publishes no order-placed event before the cart is
            // cleared.
            await _shoppingCartService.ClearShoppingCartAsync(customer, processPaymentRequest.StoreId);

            result.PlacedOrder = order;
            return result;
        }

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            !cart.Any() || _orderSettings.MinOrderSubtotalAmount <= decimal.Zero
            || await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart) >= _orderSettings.MinOrderSubtotalAmount;

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart)
        {
            if (!cart.Any() || _orderSettings.MinOrderTotalAmount <= decimal.Zero)
                return true;
            var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            return !total.HasValue || total.Value >= _orderSettings.MinOrderTotalAmount;
        }

        public bool CanMarkOrderAsPaid(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            return order.OrderStatus != OrderStatus.Cancelled
                && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);
        }

        /// <summary>
        /// This stub updates only the status, the paid date and a note, whereas nopCommerce also
        /// runs its order-paid handling, such as raising an event and sending notifications.
        /// </summary>
        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            if (order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as paid");
        }

        private async Task<IPaymentMethod> LoadOrderPaymentMethodAsync(Order order) =>
            await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

        public async Task<bool> CanRefundAsync(Order order) =>
            order.OrderTotal > decimal.Zero && order.RefundedAmount == decimal.Zero && order.PaymentStatus == PaymentStatus.Paid
            && (await LoadOrderPaymentMethodAsync(order))?.SupportRefund == true;

        public async Task<IList<string>> RefundAsync(Order order) =>
            await CanRefundAsync(order)
                ? await DoRefundAsync(order, order.OrderTotal, false)
                : new List<string> { "Cannot do refund for order." };

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund) =>
            order.OrderTotal > decimal.Zero && amountToRefund > decimal.Zero && order.RefundedAmount + amountToRefund <= order.OrderTotal
            && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded
            && (await LoadOrderPaymentMethodAsync(order))?.SupportPartiallyRefund == true;

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund) =>
            await CanPartiallyRefundAsync(order, amountToRefund)
                ? await DoRefundAsync(order, amountToRefund, true)
                : new List<string> { "Cannot do partial refund for order." };

        private async Task<IList<string>> DoRefundAsync(Order order, decimal amountToRefund, bool isPartial)
        {
            var paymentMethod = await LoadOrderPaymentMethodAsync(order);
            RefundPaymentResult result;
            try
            {
                result = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = isPartial });
            }
            catch (Exception exc)
            {
                result = new RefundPaymentResult();
                result.AddError(exc.Message);
            }
            order = await _orderService.GetOrderByIdAsync(order.Id);
            if (result.Success)
            {
                order.RefundedAmount += amountToRefund;
                order.PaymentStatus = result.NewPaymentStatus;
                await _orderService.UpdateOrderAsync(order);
                await AddOrderNoteAsync(order, $"Order has been {(isPartial ? "partially " : "")}refunded. Amount = {amountToRefund:0.00}");
            }
            else
                await AddOrderNoteAsync(order, $"Unable to refund order. {string.Join(". ", result.Errors)}");
            return result.Errors;
        }
    }
}
