// Stand-in backend for the QuadaLio client: wallet ledger, recharge (a payment channel stand-in:
// orders stay unpaid unless a test marks them paid), withdraw, pay password, red packets,
// transfers, points and pretty numbers.
using System.Globalization;
using System.Security.Cryptography;

namespace QuadaLio.Server;

public sealed class Bill
{
    public long Id, UserId, CreatedAt = Store.Now();
    public int ChangeType, BizType; // change 1 out, 2 in (as the client reads it)
    public decimal Amount, BalanceAfter;
    public string RelatedType = "", RelatedId = "", Remark = "";
}

public sealed class Order
{
    public long Id, UserId, AccountId, CreatedAt = Store.Now(), CompletedAt;
    public string Kind = "", No = "", Channel = "", ClientRequestId = "", EvidenceUrl = "";
    public decimal Amount, Fee;
    public int Status; // 0 pending, 1 submitted, 2 completed
}

public sealed class RedPacket
{
    public long Id, Sender, MessageId, CreatedAt = Store.Now(), Version = 1;
    public int Type, Scene, Count;
    public string TargetId = "", Greeting = "", ConversationId = "";
    public decimal Total;
    public List<decimal> Shares = [];
    public List<(long User, decimal Amount, long At)> Claims = [];
    public long ExpireAt;
    public int Status => Claims.Count == Count ? 2 : ExpireAt < Store.Now() ? 3 : 1;
}

public sealed class Transfer
{
    public long Id, From, To, MessageId, CreatedAt = Store.Now(), CompletedAt;
    public decimal Amount;
    public string Remark = "", ConversationId = "", ClientRequestId = "";
    public int Status = 1; // 1 pending, 2 received (as the client reads it)
}

public sealed partial class Store
{
    public readonly List<Bill> Bills = [];
    public readonly List<Order> Orders = [];
    public readonly List<(long Id, long UserId, Dictionary<string, string> Fields, bool Default, long CreatedAt)> Accounts = [];
    public readonly Dictionary<long, RedPacket> RedPackets = [];
    public readonly Dictionary<long, Transfer> Transfers = [];
    public readonly Dictionary<long, List<string>> SignIns = [];
    public readonly Dictionary<long, (long Owner, long ExpiresAt)> PrettyOwners = [];

    public static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    public void Ledger(User u, decimal signedAmount, int bizType, string relatedType, long relatedId, string remark)
    {
        if (u.Balance + signedAmount < 0) throw new ApiError("余额不足");
        u.Balance += signedAmount;
        Bills.Add(new Bill
        {
            Id = NextId(), UserId = u.Id, ChangeType = signedAmount >= 0 ? 2 : 1, BizType = bizType, Amount = Math.Abs(signedAmount),
            BalanceAfter = u.Balance, RelatedType = relatedType, RelatedId = relatedId.ToString(), Remark = remark
        });
    }

    public void CheckPayPassword(User u, string password)
    {
        if (u.PayPassword.Length == 0) throw new ApiError("请先设置支付密码");
        if (u.PayPassword != HashPassword("pay:" + password)) throw new ApiError("支付密码错误");
    }

    /// <summary>Test hook (the payment channel stand-in): marks a recharge order paid and credits it.</summary>
    public void MarkRechargePaid(long orderId)
    {
        lock (Gate)
        {
            var order = Orders.First(o => o.Id == orderId && o.Kind == "recharge");
            if (order.Status == 2) return;
            order.Status = 2;
            order.CompletedAt = Now();
            Ledger(Users[order.UserId], order.Amount, 1, "recharge_order", order.Id, "充值");
            Hub.Push(order.UserId, "wallet.order.updated", new { order_type = "recharge", order_id = order.Id.ToString(), order_no = order.No, status = 1, payment_status = 2, payout_status = 0 });
        }
    }
}

public static class WalletEndpoints
{
    public static void Map(Api api)
    {
        var s = api.Store;
        string[] bizTexts = ["", "充值", "提现", "红包", "红包领取", "红包退回", "转账", "转账收款", "积分兑换", "靓号"];
        object BillJson(Bill b) => new
        {
            id = b.Id.ToString(), user_id = b.UserId.ToString(), wallet_id = b.UserId.ToString(), change_type = b.ChangeType, amount = Store.Money(b.Amount),
            balance_after = Store.Money(b.BalanceAfter), frozen_after = "0.00", biz_type = b.BizType, related_type = b.RelatedType, related_id = b.RelatedId,
            remark = b.Remark, change_type_text = b.ChangeType == 2 ? "收入" : "支出", biz_type_text = bizTexts[b.BizType],
            display_text = (b.ChangeType == 2 ? "+" : "-") + Store.Money(b.Amount), payment_method = "余额", status_text = "成功",
            transaction_no = "T" + b.Id, created_at = Store.Iso(b.CreatedAt)
        };
        api.On("GET", "/wallet", c => new
        {
            user_id = c.Me.Id.ToString(), balance = Store.Money(c.Me.Balance), frozen_amount = "0.00", status = 1, has_pay_password = c.Me.PayPassword.Length > 0,
            pay_password_set_at = (string?)null, created_at = Store.Iso(c.Me.CreatedAt), updated_at = Store.Iso(Store.Now())
        });
        api.On("GET", "/wallet/sms-config", _ => new { sms_verification_enabled = true, sms_code_resend_interval_seconds = 60 });
        api.On("GET", "/wallet/bills", c => Api.Page(c, s.Bills.Where(b => b.UserId == c.Me.Id).OrderByDescending(b => b.Id).Select(BillJson)));
        api.On("GET", "/wallet/bills/{id:long}", c => BillJson(s.Bills.FirstOrDefault(b => b.Id == c.RouteLong("id") && b.UserId == c.Me.Id) ?? throw new ApiError("账单不存在", 404, 404)));
        // Withdraw banks by code; bank-card accounts and their orders name the bank by its display name
        // (the account form sends its preselected bank with every channel).
        var banks = new Dictionary<string, string> { ["demo"] = "示例银行" };
        string BankName(Dictionary<string, string> account) => account.GetValueOrDefault("channel") != "bank_card" ? ""
            : banks.GetValueOrDefault(account.GetValueOrDefault("bank_code", ""), account.GetValueOrDefault("bank_code", ""));
        var channels = new Dictionary<string, string> { ["manual"] = "人工转账", ["manual_qr"] = "支付码支付", ["bank_card"] = "银行卡", ["alipay"] = "支付宝", ["wechat"] = "微信" };
        // The client's manual channel ("manual_qr") shows a static payment code (blank placeholder art) and is confirmed by the payer.
        Directory.CreateDirectory(Path.Combine(StaticFiles.Root(s), "pay"));
        File.WriteAllBytes(Path.Combine(StaticFiles.Root(s), "pay", "manual-qr.png"), MiscEndpoints.BlankPng);
        object Channel(string code) => new { code, display_name = channels[code], description = "本地替身通道（不会真正付款）", qr_url = code == "manual_qr" ? s.Urls.Static + "/pay/manual-qr.png" : "", instructions = "", sort = 1, tag = "", under_maintain = false };
        api.On("GET", "/wallet/payment-settings", _ => new
        {
            recharge_enabled = true, withdraw_enabled = true, recharge_min_amount = "1.00", recharge_max_amount = "50000.00",
            recharge_preset_amounts = new[] { "10.00", "50.00", "100.00", "500.00" }, recharge_channels = new[] { Channel("manual"), Channel("manual_qr") },
            withdraw_min_amount = "1.00", withdraw_max_amount = "50000.00", daily_count_limit = 10, daily_amount_limit = "50000.00",
            fixed_fee = "0.00", fee_rate_bps = 0, min_fee = "0.00", max_fee = "0.00", fee_mode = "deduct", arrival_notice = "",
            withdraw_channels = new[] { Channel("bank_card"), Channel("alipay"), Channel("wechat") }, withdraw_banks = banks.Select(b => new { code = b.Key, display_name = b.Value, logo_url = "", common = true, sort = 1 })
        });

        object OrderJson(Order o)
        {
            var account = s.Accounts.FirstOrDefault(a => a.Id == o.AccountId).Fields ?? [];
            var status = o.Kind == "recharge" ? (o.Status == 2 ? "已到账" : o.Status == 1 ? "待审核" : "待支付") : (o.Status == 2 ? "已打款" : "处理中");
            return new
            {
                id = o.Id.ToString(), order_no = o.No, channel = o.Channel, channel_name = channels.GetValueOrDefault(o.Channel, o.Channel), amount = Store.Money(o.Amount), payment_url = o.Kind == "recharge" ? s.Urls.Entry + "/pay/" + o.No : "",
                remark = "", status = o.Status == 2 ? 1 : 0, payment_status = o.Kind == "recharge" ? o.Status : 0, payout_status = o.Kind == "withdraw" ? (o.Status == 2 ? 3 : 1) : 0,
                provider_trade_no = "", evidence_url = o.EvidenceUrl, evidence_trade_no = "", display_status = status, display_status_code = o.Status switch { 2 => "success", 1 => "reviewing", _ => o.Kind == "recharge" ? "pending" : "payout_pending" },
                expire_at = Store.Iso(o.CreatedAt + 1800), completed_at = o.CompletedAt == 0 ? null : Store.Iso(o.CompletedAt),
                created_at = Store.Iso(o.CreatedAt), updated_at = Store.Iso(o.CreatedAt), payout_mode = "manual",
                fee_amount = Store.Money(o.Fee), net_amount = Store.Money(o.Amount - o.Fee), withdraw_account_id = o.AccountId.ToString(),
                account_name = account.GetValueOrDefault("account_name", ""), account_no = account.GetValueOrDefault("account_no", ""),
                bank_name = BankName(account), payout_trade_no = ""
            };
        }
        Order MyOrder(Call c, string kind) => s.Orders.FirstOrDefault(o => o.Id == c.RouteLong("id") && o.UserId == c.Me.Id && o.Kind == kind) ?? throw new ApiError("订单不存在", 404, 404);
        api.On("POST", "/wallet/recharge-orders", c =>
        {
            var amount = c.Dec("amount");
            if (amount < 1 || amount > 50000) throw new ApiError("充值金额超出范围");
            var existing = s.Orders.FirstOrDefault(o => o.UserId == c.Me.Id && o.ClientRequestId.Length > 0 && o.ClientRequestId == c.Str("client_request_id"));
            if (existing is not null) return OrderJson(existing);
            var order = new Order { Id = s.NextId(), UserId = c.Me.Id, Kind = "recharge", Amount = amount, Channel = c.Str("channel"), ClientRequestId = c.Str("client_request_id") };
            order.No = "R" + order.Id;
            s.Orders.Add(order);
            return OrderJson(order);
        });
        api.On("GET", "/wallet/recharge-orders", c => Api.Page(c, s.Orders.Where(o => o.UserId == c.Me.Id && o.Kind == "recharge").OrderByDescending(o => o.Id).Select(OrderJson)));
        api.On("GET", "/wallet/recharge-orders/{id:long}", c => OrderJson(MyOrder(c, "recharge")));
        api.On("POST", "/wallet/recharge-orders/{id:long}/confirm", c =>
        {
            var order = MyOrder(c, "recharge");
            if (order.Status == 0) order.Status = 1;
            order.EvidenceUrl = c.Str("evidence_url");
            return OrderJson(order);
        });
        api.On("GET", "/wallet/withdraw-quote", c =>
        {
            var amount = decimal.TryParse(c.Query("amount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var a) ? a : 0;
            return new { amount = Store.Money(amount), fee_amount = "0.00", net_amount = Store.Money(amount), reserved_amount = Store.Money(amount), fee_mode = "deduct", fee_from_balance = false };
        });
        api.On("POST", "/wallet/withdraw-orders", c =>
        {
            var amount = c.Dec("amount");
            if (amount < 1 || amount > 50000) throw new ApiError("提现金额超出范围");
            // The limits payment-settings announces: 10 withdrawals and 50000.00 a day.
            var today = s.Orders.Where(o => o.UserId == c.Me.Id && o.Kind == "withdraw" && o.CreatedAt / 86400 == Store.Now() / 86400).ToList();
            if (today.Count >= 10 || today.Sum(o => o.Amount) + amount > 50000) throw new ApiError("超出每日提现限额");
            s.CheckPayPassword(c.Me, c.Str("pay_password"));
            var account = s.Accounts.FirstOrDefault(a => a.Id == c.Long("withdraw_account_id") && a.UserId == c.Me.Id);
            if (account.Fields is null) throw new ApiError("请选择提现账户");
            var order = new Order { Id = s.NextId(), UserId = c.Me.Id, Kind = "withdraw", Amount = amount, Channel = c.Str("channel"), AccountId = account.Id, ClientRequestId = c.Str("client_request_id") };
            order.No = "W" + order.Id;
            s.Ledger(c.Me, -amount, 2, "withdraw_order", order.Id, "提现");
            s.Orders.Add(order);
            return OrderJson(order);
        });
        api.On("GET", "/wallet/withdraw-orders", c => Api.Page(c, s.Orders.Where(o => o.UserId == c.Me.Id && o.Kind == "withdraw").OrderByDescending(o => o.Id).Select(OrderJson)));
        api.On("GET", "/wallet/withdraw-orders/{id:long}", c => OrderJson(MyOrder(c, "withdraw")));

        string[] accountFields = ["channel", "account_name", "account_no", "mobile", "qr_url", "bank_code", "branch_name"];
        object AccountJson((long Id, long UserId, Dictionary<string, string> Fields, bool Default, long CreatedAt) a) => new
        {
            id = a.Id.ToString(), channel = a.Fields["channel"], channel_name = channels.GetValueOrDefault(a.Fields["channel"], a.Fields["channel"]), account_name = a.Fields["account_name"], account_no = a.Fields["account_no"],
            username = a.Fields["account_name"], mobile = a.Fields["mobile"], qr_url = a.Fields["qr_url"], bank_code = a.Fields["bank_code"], bank_name = BankName(a.Fields),
            bank_logo_url = "", branch_name = a.Fields["branch_name"], is_default = a.Default, created_at = Store.Iso(a.CreatedAt), updated_at = Store.Iso(a.CreatedAt)
        };
        void SetDefault(long userId, long id)
        {
            for (var i = 0; i < s.Accounts.Count; i++)
                if (s.Accounts[i].UserId == userId) s.Accounts[i] = s.Accounts[i] with { Default = s.Accounts[i].Id == id };
        }
        int AccountIndex(Call c) => s.Accounts.FindIndex(a => a.Id == c.RouteLong("id") && a.UserId == c.Me.Id) is >= 0 and var i ? i : throw new ApiError("账户不存在", 404, 404);
        api.On("GET", "/wallet/withdraw-accounts", c => new { list = s.Accounts.Where(a => a.UserId == c.Me.Id).Select(AccountJson).ToList() });
        api.On("POST", "/wallet/withdraw-accounts", c =>
        {
            var account = (s.NextId(), c.Me.Id, accountFields.ToDictionary(f => f, f => c.Str(f)), false, Store.Now());
            s.Accounts.Add(account);
            if (c.Bool("is_default") == true || s.Accounts.Count(a => a.UserId == c.Me.Id) == 1) SetDefault(c.Me.Id, account.Item1);
            return AccountJson(s.Accounts.First(a => a.Id == account.Item1));
        });
        api.On("PUT", "/wallet/withdraw-accounts/{id:long}", c =>
        {
            var i = AccountIndex(c);
            foreach (var f in accountFields) if (c.Node(f) is not null) s.Accounts[i].Fields[f] = c.Str(f);
            if (c.Bool("is_default") == true) SetDefault(c.Me.Id, s.Accounts[i].Id);
            return AccountJson(s.Accounts[i]);
        });
        api.On("DELETE", "/wallet/withdraw-accounts/{id:long}", c =>
        {
            s.Accounts.RemoveAt(AccountIndex(c));
            return new { };
        });
        api.On("POST", "/wallet/withdraw-accounts/{id:long}/default", c =>
        {
            var i = AccountIndex(c);
            SetDefault(c.Me.Id, s.Accounts[i].Id);
            return AccountJson(s.Accounts[i]);
        });

        void SetPay(User u, string password)
        {
            if (password.Length != 6 || !password.All(char.IsAsciiDigit)) throw new ApiError("支付密码须为 6 位数字");
            u.PayPassword = Store.HashPassword("pay:" + password);
        }
        api.On("POST", "/wallet/pay-password", c =>
        {
            if (c.Me.PayPassword.Length > 0) throw new ApiError("已设置支付密码");
            SetPay(c.Me, c.Str("pay_password"));
            return new { };
        });
        api.On("PUT", "/wallet/pay-password", c =>
        {
            s.CheckPayPassword(c.Me, c.Str("old_pay_password"));
            SetPay(c.Me, c.Str("new_pay_password"));
            return new { };
        });
        api.On("POST", "/wallet/pay-password/verify", c =>
        {
            s.CheckPayPassword(c.Me, c.Str("pay_password"));
            return new { verified = true };
        });
        api.On("POST", "/wallet/pay-password/sms-code", c =>
        {
            if (c.Me.Mobile.Length == 0) throw new ApiError("账号未绑定手机号");
            s.SendSms(c.Me.Mobile, "reset_pay_password");
            return new { mobile = c.Me.Mobile, resend_interval_seconds = 60, expires_in_seconds = 300 };
        });
        api.On("POST", "/wallet/pay-password/reset", c =>
        {
            s.CheckSms(c.Me.Mobile, "reset_pay_password", c.Str("code"));
            SetPay(c.Me, c.Str("new_pay_password"));
            return new { };
        });

        // Red packets
        object PacketJson(RedPacket p, long viewer)
        {
            var sender = s.Users[p.Sender];
            var mine = p.Claims.FirstOrDefault(x => x.User == viewer);
            return new
            {
                id = p.Id.ToString(), packet_no = "P" + p.Id, client_request_id = "", sender_user_id = p.Sender.ToString(), scene_type = p.Scene, target_id = p.TargetId,
                conversation_id = p.ConversationId, message_id = p.MessageId.ToString(), packet_type = p.Type, total_amount = Store.Money(p.Total),
                remaining_amount = Store.Money(p.Shares.Sum()), total_count = p.Count, remaining_count = p.Shares.Count, greeting = p.Greeting, status = p.Status,
                expire_at = Store.Iso(p.ExpireAt), refunded_at = (string?)null, sender = new { user_id = sender.Id.ToString(), username = sender.Username, nickname = sender.Nickname, avatar = s.AvatarUrl(sender.Avatar) },
                created_at = Store.Iso(p.CreatedAt), updated_at = Store.Iso(p.CreatedAt), can_claim = p.Status == 1 && mine.User == 0 && (p.Scene == 2 || viewer != p.Sender),
                has_claimed = mine.User != 0, my_claim_amount = mine.User == 0 ? "0.00" : Store.Money(mine.Amount), claim_count = p.Claims.Count,
                is_expired = p.Status == 3, status_text = p.Status switch { 2 => "已领完", 3 => "已过期", _ => "可领取" }
            };
        }
        object ClaimJson(RedPacket p, (long User, decimal Amount, long At) claim, long viewer) => new
        {
            id = p.Id + "-" + claim.User, red_packet_id = p.Id.ToString(), receiver_user_id = claim.User.ToString(), amount = Store.Money(claim.Amount),
            is_best_luck = p.Type == 2 && p.Shares.Count == 0 && claim.Amount == p.Claims.Max(x => x.Amount), created_at = Store.Iso(claim.At),
            receiver_nickname = s.Users[claim.User].Nickname, receiver_avatar = s.AvatarUrl(s.Users[claim.User].Avatar), receiver = s.Brief(s.Users[claim.User]),
            is_mine = claim.User == viewer, display_text = Store.Money(claim.Amount) + "元"
        };
        RedPacket Packet(Call c) => s.RedPackets.GetValueOrDefault(c.RouteLong("id")) ?? throw new ApiError("红包不存在", 404, 404);
        api.On("POST", "/wallet/red-packets", c =>
        {
            var total = c.Dec("total_amount", "amount");
            var count = Math.Max(1, c.Int("total_count", "count"));
            var type = c.Int("packet_type") == 2 ? 2 : 1;
            var scene = c.Int("scene_type") == 2 ? 2 : 1;
            if (scene == 1) count = 1;
            if (total <= 0 || total / count < 0.01m) throw new ApiError("每个红包至少 0.01 元");
            if (total > 20000) throw new ApiError("红包金额超出范围");
            s.CheckPayPassword(c.Me, c.Str("pay_password"));
            var conversation = s.Conversation(c.Me, scene, c.Str("target_id"));
            if (scene == 1) s.CheckPrivateSend(c.Me, conversation.Pair.First(id => id != c.Me.Id));
            var packet = new RedPacket
            {
                Id = s.NextId(), Sender = c.Me.Id, Type = type, Scene = scene, Count = count, TargetId = c.Str("target_id"), Total = total,
                Greeting = c.Str("greeting") is { Length: > 0 } g ? g : "恭喜发财，大吉大利", ConversationId = conversation.Id,
                ExpireAt = Store.Now() + (c.Long("expire_seconds") is > 0 and var e ? e : 86400), Shares = Split(total, count, type == 2)
            };
            s.Ledger(c.Me, -total, 3, "red_packet", packet.Id, "发红包");
            s.RedPackets[packet.Id] = packet;
            packet.MessageId = s.Post(c.Me, scene, packet.TargetId, 8, PacketContent(packet)).Id;
            return PacketJson(packet, c.Me.Id);
        });
        api.On("GET", "/wallet/red-packets/{id:long}", c => PacketJson(Packet(c), c.Me.Id));
        api.On("POST", "/wallet/red-packets/{id:long}/claim", c =>
        {
            var p = Packet(c);
            if (!s.Participants(s.Messages[p.MessageId].Conv).Contains(c.Me.Id)) throw new ApiError("不能领取该红包", 403, 403);
            if (p.Scene == 1 && p.Sender == c.Me.Id) throw new ApiError("不能领取自己发的红包");
            if (p.Claims.Any(x => x.User == c.Me.Id)) throw new ApiError("你已领取过该红包");
            if (p.Status == 3) throw new ApiError("红包已过期");
            if (p.Status == 2) throw new ApiError("红包已领完");
            var amount = p.Shares[0];
            p.Shares.RemoveAt(0);
            p.Claims.Add((c.Me.Id, amount, Store.Now()));
            p.Version++;
            s.Ledger(c.Me, amount, 4, "red_packet", p.Id, "领取红包");
            var message = s.Messages[p.MessageId];
            message.Content = PacketContent(p);
            message.Version++;
            foreach (var uid in s.Participants(message.Conv))
                s.Hub.Push(uid, "wallet.red_packet.message.updated", new
                {
                    state_version = p.Version.ToString(), timestamp = Store.Now(), packet_id = p.Id.ToString(), msg_id = p.MessageId.ToString(), conversation_id = p.ConversationId,
                    scene_type = p.Scene, target_id = p.Scene == 2 ? p.TargetId : s.TargetFor(message.Conv, uid), sender_uid = p.Sender.ToString(), claimer_uid = c.Me.Id.ToString(),
                    status = p.Status, total_count = p.Count, remaining_count = p.Shares.Count, remaining_amount = Store.Money(p.Shares.Sum()), recipient = uid.ToString()
                });
            return ClaimJson(p, p.Claims[^1], c.Me.Id);
        });
        api.On("GET", "/wallet/red-packets/{id:long}/claims", c =>
        {
            var p = Packet(c);
            return Api.Page(c, p.Claims.OrderByDescending(x => x.At).Select(x => ClaimJson(p, x, c.Me.Id)));
        });

        // Transfers
        object TransferJson(Transfer t) => new
        {
            id = t.Id.ToString(), transfer_no = "T" + t.Id, client_request_id = t.ClientRequestId, scene_type = 1, from_user_id = t.From.ToString(), to_user_id = t.To.ToString(),
            target_id = t.To.ToString(), conversation_id = t.ConversationId, message_id = t.MessageId.ToString(), amount = Store.Money(t.Amount), remark = t.Remark,
            status = t.Status, completed_at = t.CompletedAt == 0 ? null : Store.Iso(t.CompletedAt), created_at = Store.Iso(t.CreatedAt), updated_at = Store.Iso(t.CreatedAt)
        };
        string TransferContent(Transfer t) => Store.Json(new { transfer_id = t.Id.ToString(), amount = Store.Money(t.Amount), remark = t.Remark, status = t.Status, from_user_id = t.From.ToString(), to_user_id = t.To.ToString(), title = "转账" });
        Transfer MyTransfer(Call c) => s.Transfers.GetValueOrDefault(c.RouteLong("id")) is { } t && (t.From == c.Me.Id || t.To == c.Me.Id) ? t : throw new ApiError("转账不存在", 404, 404);
        api.On("POST", "/wallet/transfers", c =>
        {
            var to = s.RequireUser(c.Long("to_user_id"));
            var amount = c.Dec("amount");
            if (amount < 0.01m || to.Id == c.Me.Id) throw new ApiError("转账参数无效");
            s.CheckPrivateSend(c.Me, to.Id);
            s.CheckPayPassword(c.Me, c.Str("pay_password"));
            var t = new Transfer { Id = s.NextId(), From = c.Me.Id, To = to.Id, Amount = amount, Remark = c.Str("remark"), ClientRequestId = c.Str("client_request_id") };
            s.Ledger(c.Me, -amount, 6, "transfer", t.Id, "转账给" + to.Nickname);
            s.Transfers[t.Id] = t;
            // The client has no receive step, so the payee is credited at once (status 2 received).
            (t.Status, t.CompletedAt) = (2, Store.Now());
            s.Ledger(to, amount, 7, "transfer", t.Id, "收到转账");
            var message = s.Post(c.Me, 1, to.Id.ToString(), 9, TransferContent(t));
            (t.MessageId, t.ConversationId) = (message.Id, message.ConversationId);
            return TransferJson(t);
        });
        api.On("GET", "/wallet/transfers/{id:long}", c => TransferJson(MyTransfer(c)));
        api.On("POST", "/wallet/transfers/{id:long}/receive", c =>
        {
            var t = MyTransfer(c);
            if (t.To != c.Me.Id) throw new ApiError("只有收款人可以收款");
            if (t.Status == 1)
            {
                t.Status = 2;
                t.CompletedAt = Store.Now();
                s.Ledger(c.Me, t.Amount, 7, "transfer", t.Id, "收到转账");
                var message = s.Messages[t.MessageId];
                message.Content = TransferContent(t);
                message.Version++;
                foreach (var uid in s.Participants(message.Conv)) s.Hub.Push(uid, "message.edited", s.MessageJson(message, uid));
            }
            return TransferJson(t);
        });

        // Points: 10 points a day, +5 per continuous day (up to 50); 100 points = 1 yuan.
        object SignInState(Call c, string month)
        {
            var days = s.SignIns.GetValueOrDefault(c.Me.Id) ?? [];
            return new
            {
                points_balance = c.Me.Points, today_signed = days.Contains(Today()), continuous_sign_days = Continuous(days), total_sign_days = days.Count,
                signed_days = days.Where(d => d.StartsWith(month)).ToList(), current_month = month,
                next_rule = new { continuous_days = 1, award_points = Award(Continuous(days) + 1) }, // days still to go (the client shows "再连续签到{0}天")
                settings = new { sign_in_enabled = true, convert_enabled = true, convert_points_per_yuan = 100, copy = new { success_text = "签到成功", already_text = "今天已签到", disabled_text = "签到未开放" } },
                recent_logs = days.OrderDescending().Take(10).Select((d, i) => new { id = d, sign_date = d, award_points = Award(Continuous(days, DateTime.ParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture))), remark = "每日签到", created_at = d + "T00:00:00Z" }).ToList()
            };
        }
        api.On("GET", "/points/sign-in", c => SignInState(c, c.Query("month") is { Length: 7 } m ? m : Today()[..7]));
        api.On("POST", "/points/sign-in", c =>
        {
            var days = s.SignIns.TryGetValue(c.Me.Id, out var list) ? list : s.SignIns[c.Me.Id] = [];
            var already = days.Contains(Today());
            var award = 0;
            if (!already)
            {
                days.Add(Today());
                award = Award(Continuous(days));
                c.Me.Points += award;
            }
            return new { already_signed = already, award_points = award, points_balance = c.Me.Points, balance_amount = Store.Money(c.Me.Balance), continuous_sign_days = Continuous(days), total_sign_days = days.Count, message = already ? "今天已签到" : "签到成功" };
        });
        api.On("POST", "/points/convert", c =>
        {
            var points = c.Long("points");
            if (points < 100 || points % 100 != 0) throw new ApiError("兑换积分须为 100 的整数倍");
            if (points > c.Me.Points) throw new ApiError("积分不足");
            c.Me.Points -= points;
            s.Ledger(c.Me, points / 100m, 8, "points", 0, "积分兑换");
            return new { points, points_balance = c.Me.Points, balance_amount = Store.Money(c.Me.Balance) };
        });

        // Pretty numbers: a fixed catalogue of numbers, bought or renewed from the wallet balance.
        var tags = new[] { (Id: "1", Name: "豹子号", Color: "#e53935"), (Id: "2", Name: "顺子号", Color: "#1e88e5") };
        var durations = new[] { (Id: "1", Name: "1个月", Type: 1, Months: 1, Price: 10m), (Id: "2", Name: "12个月", Type: 2, Months: 12, Price: 100m), (Id: "3", Name: "永久", Type: 3, Months: 0, Price: 500m) };
        var numbers = new[] { "888888", "666666", "123456", "234567", "999999", "345678" }.Select((n, i) => (Id: (i + 1).ToString(), Number: n, Tag: n.Distinct().Count() == 1 ? tags[0] : tags[1])).ToArray();
        var orders = new List<(long Id, long User, string NumberId, string DurationId, int Action, decimal Amount, int Status, long At)>();
        // An unpaid order holds its number for reserve_seconds (the client shows its pay deadline): not for others meanwhile.
        bool HeldFromOthers(string numberId, long viewer) => orders.Any(o => o.NumberId == numberId && o.User != viewer && o.Status == 0 && o.At + 900 > Store.Now());
        object NumberJson((string Id, string Number, (string Id, string Name, string Color) Tag) n, long viewer)
        {
            var owner = s.PrettyOwners.GetValueOrDefault(long.Parse(n.Id));
            var taken = owner.Owner != 0 && (owner.ExpiresAt == 0 || owner.ExpiresAt > Store.Now());
            var held = HeldFromOthers(n.Id, viewer);
            return new
            {
                id = n.Id, number = n.Number, title = n.Tag.Name + " " + n.Number, description = "", status = taken ? 2 : held ? 3 : 1, status_text = taken ? "已售" : held ? null : "可购买",
                tag = new { id = n.Tag.Id, name = n.Tag.Name, color = n.Tag.Color },
                prices = durations.Select(d => new { id = d.Id, tag_id = n.Tag.Id, duration_type = d.Type, months = d.Months, duration_id = d.Id, duration_name = d.Name, price = Store.Money(d.Price), original_price = Store.Money(d.Price), status = 1 }).ToList(),
                permanent = owner.Owner == viewer && owner.ExpiresAt == 0, expires_at = owner.Owner == viewer && owner.ExpiresAt > 0 ? Store.Iso(owner.ExpiresAt) : null,
                created_at = Store.Iso(Store.Now()), updated_at = Store.Iso(Store.Now())
            };
        }
        object PrettyOrderJson((long Id, long User, string NumberId, string DurationId, int Action, decimal Amount, int Status, long At) o)
        {
            var d = durations.First(x => x.Id == o.DurationId);
            return new
            {
                id = o.Id.ToString(), order_no = "N" + o.Id, pretty_number_id = o.NumberId, number = numbers.First(n => n.Id == o.NumberId).Number, action_type = o.Action,
                action_text = o.Action == 2 ? "续费" : "购买", duration_id = d.Id, duration_name = d.Name, amount = Store.Money(o.Amount), status = o.Status,
                pay_deadline = Store.Iso(o.At + 900), paid_at = o.Status == 1 ? Store.Iso(Store.Now()) : null, created_at = Store.Iso(o.At)
            };
        }
        api.On("GET", "/pretty-numbers/config", _ => new { enabled = true, shop_enabled = true, reserve_seconds = 900, search_rate_per_minute = 60, order_rate_per_minute = 10, pay_rate_per_minute = 10 });
        api.On("GET", "/pretty-numbers/tags", _ => new { list = tags.Select((t, i) => new { id = t.Id, name = t.Name, color = t.Color, sort = i, status = 1 }).ToList() });
        api.On("GET", "/pretty-numbers/durations", _ => new { list = durations.Select((d, i) => new { id = d.Id, name = d.Name, duration_type = d.Type, months = d.Months, sort = i, status = 1 }).ToList() });
        api.On("GET", "/pretty-numbers/shop", c => Api.Page(c, numbers.Where(n => (c.Query("tag_id").Length == 0 || n.Tag.Id == c.Query("tag_id")) && n.Number.Contains(c.Query("keyword")))
            .Select(n => NumberJson(n, c.Me.Id)), 30));
        api.On("GET", "/pretty-numbers/mine", c => Api.Page(c, numbers.Where(n => s.PrettyOwners.GetValueOrDefault(long.Parse(n.Id)).Owner == c.Me.Id).Select(n => NumberJson(n, c.Me.Id))));
        api.On("GET", "/pretty-numbers/bills", c => Api.Page(c, orders.Where(o => o.User == c.Me.Id && o.Status == 1).OrderByDescending(o => o.Id).Select(o => new
        {
            id = o.Id.ToString(), user_id = o.User.ToString(), pretty_number_id = o.NumberId, order_id = o.Id.ToString(), number = numbers.First(n => n.Id == o.NumberId).Number,
            bill_type = o.Action, bill_type_text = o.Action == 2 ? "续费" : "购买", amount = Store.Money(o.Amount), duration_name = durations.First(d => d.Id == o.DurationId).Name,
            start_at = Store.Iso(o.At), end_at = (string?)null, remark = "", created_at = Store.Iso(o.At)
        })));
        api.On("POST", "/pretty-numbers/orders", c =>
        {
            var number = numbers.FirstOrDefault(n => n.Id == c.Str("pretty_number_id"));
            var duration = durations.FirstOrDefault(d => d.Id == c.Str("duration_id"));
            if (number.Id is null || duration.Id is null) throw new ApiError("靓号或时长无效");
            var owner = s.PrettyOwners.GetValueOrDefault(long.Parse(number.Id));
            var action = c.Int("action_type") == 2 ? 2 : 1;
            if (action == 1 && owner.Owner != 0 && owner.Owner != c.Me.Id && (owner.ExpiresAt == 0 || owner.ExpiresAt > Store.Now())) throw new ApiError("该靓号已售出");
            if (action == 2 && owner.Owner != c.Me.Id) throw new ApiError("只能续费自己的靓号");
            if (HeldFromOthers(number.Id, c.Me.Id)) throw new ApiError("该靓号已被他人锁定，请稍后再试");
            var order = (s.NextId(), c.Me.Id, number.Id, duration.Id, action, duration.Price, 0, Store.Now());
            orders.Add(order);
            return PrettyOrderJson(order);
        });
        api.On("POST", "/pretty-numbers/orders/{id:long}/pay", c =>
        {
            var index = orders.FindIndex(o => o.Id == c.RouteLong("id") && o.User == c.Me.Id);
            if (index < 0) throw new ApiError("订单不存在", 404, 404);
            var o = orders[index];
            if (o.Status == 1) return PrettyOrderJson(o);
            if (o.At + 900 < Store.Now()) throw new ApiError("订单已过期，请重新下单");
            s.CheckPayPassword(c.Me, c.Str("pay_password"));
            s.Ledger(c.Me, -o.Amount, 9, "pretty_number", o.Id, "靓号");
            var d = durations.First(x => x.Id == o.DurationId);
            var current = s.PrettyOwners.GetValueOrDefault(long.Parse(o.NumberId));
            var start = current.Owner == c.Me.Id && current.ExpiresAt > Store.Now() ? current.ExpiresAt : Store.Now();
            s.PrettyOwners[long.Parse(o.NumberId)] = (c.Me.Id, d.Type == 3 ? 0 : start + d.Months * 30L * 86400);
            c.Me.PrettyNumber = numbers.First(n => n.Id == o.NumberId).Number;
            orders[index] = o with { Status = 1 };
            return PrettyOrderJson(orders[index]);
        });
    }

    private static string Today() => DateTime.UtcNow.ToString("yyyy-MM-dd");
    private static int Award(int continuousDays) => Math.Min(50, 10 + 5 * (continuousDays - 1));

    /// <summary>The run of signed days ending on the given day (unless given: today, or yesterday while today is not signed yet).</summary>
    private static int Continuous(List<string> days, DateTime? end = null)
    {
        var count = 0;
        for (var day = end ?? DateTime.UtcNow.Date.AddDays(days.Contains(Today()) ? 0 : -1); days.Contains(day.ToString("yyyy-MM-dd")); day = day.AddDays(-1)) count++;
        return count;
    }

    /// <summary>Splits a red packet: equal shares, or random ones (each at least 0.01) for a lucky packet.</summary>
    private static List<decimal> Split(decimal total, int count, bool lucky)
    {
        var cents = (long)(total * 100);
        var shares = new List<decimal>();
        for (var left = count; left > 0; left--)
        {
            long share;
            if (left == 1) share = cents;
            else if (!lucky) share = cents / left;
            else share = 1 + RandomNumberGenerator.GetInt32((int)Math.Max(1, Math.Min(int.MaxValue - 1, cents / left * 2 - 1)));
            share = Math.Min(share, cents - (left - 1));
            shares.Add(share / 100m);
            cents -= share;
        }
        return shares;
    }

    private static string PacketContent(RedPacket p) => Store.Json(new
    {
        packet_id = p.Id.ToString(), red_packet_id = p.Id.ToString(), packet_type = p.Type, greeting = p.Greeting, remark = p.Greeting, status = p.Status,
        total_count = p.Count, remaining_count = p.Shares.Count, remaining_amount = Store.Money(p.Shares.Sum()), state_version = p.Version.ToString(),
        sender_user_id = p.Sender.ToString()
    });
}
