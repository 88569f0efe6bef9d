namespace ApplicationCore.Helpers { }
namespace ApplicationCore.Constants { }
namespace ApplicationCore.Models { }
namespace ApplicationCore.Models.Select2 { }
namespace ApplicationCore.Models.RalmefenToken { }
namespace ApplicationCore.Models.ResponseModels { }
namespace ApplicationCore.Models.Serialization.Notifications { }
namespace ApplicationCore.Extensions { }
