/*
 * Per-user message context type; it adds nothing to the generic base.
 */
using Senparc.Weixin.MP.Entities;
using Senparc.Weixin.MP.MessageHandlers;

namespace WebHost.RioContext.MessageHandlers
{
    public class CustomMessageContext : MessageContext<IRequestMessageBase, IResponseMessageBase>
    {
    }
}
