// Stand-in backend for the QuadaLio client: startup config, auth, devices and the user profile.
using QuadaLio.Shared;

namespace QuadaLio.Server;

public static class AuthEndpoints
{
    public static void Map(Api api)
    {
        var s = api.Store;
        api.On("GET", "/config", _ => new
        {
            config_version = 1,
            input_mode = 0,
            sms_config = new { sms_verification_enabled = true, sms_code_ttl_seconds = 300, sms_code_resend_interval_seconds = 60, sms_provider = "console" },
            register_config = new
            {
                input_mode = 0, register_method = 2, allow_username_register = true, allow_mobile_register = true,
                register_ip_limit_enabled = false, register_ip_limit_count = 0, register_ip_limit_window_hours = 0,
                sms_verification_enabled = true, register_sms_required = true, sms_code_resend_interval_seconds = 60
            },
            policy_links = new { user_agreement_title = "用户协议", user_agreement_url = "", privacy_policy_title = "隐私政策", privacy_policy_url = "" }
        }, anonymous: true);

        api.On("POST", "/auth/sms/code", c =>
        {
            var purpose = c.Str("purpose");
            if (purpose.Length == 0) purpose = "register";
            var mobile = c.Str("mobile", "phone");
            if (purpose == "register" && s.Users.Values.Any(u => u.Mobile == mobile.Trim())) throw new ApiError("该手机号已注册");
            if (purpose == "forgot_login_password" && !s.Users.Values.Any(u => u.Mobile == mobile.Trim())) throw new ApiError("该手机号未注册");
            s.SendSms(mobile, purpose);
            return new { sent = true, resend_interval = 60, resend_interval_seconds = 60, expires_in = 300, expires_in_seconds = 300 };
        }, anonymous: true);

        api.On("POST", "/auth/register", c =>
        {
            var username = c.Str("username").Trim();
            var mobile = c.Str("mobile").Trim();
            var password = c.Str("password");
            if (username.Length == 0 && mobile.Length == 0) throw new ApiError("请填写用户名或手机号");
            if (password.Length < 6) throw new ApiError("密码至少 6 位");
            if (username.Length > 0 && s.FindAccount(username) is not null) throw new ApiError("用户名已被占用");
            if (mobile.Length > 0)
            {
                if (s.Users.Values.Any(u => u.Mobile == mobile)) throw new ApiError("该手机号已注册");
                s.CheckSms(mobile, "register", c.Str("code", "sms_code"));
            }
            var user = new User
            {
                Id = s.NextId(), Username = username.Length > 0 ? username : "u" + mobile, Mobile = mobile,
                Nickname = c.Str("nickname") is { Length: > 0 } nick ? nick : (username.Length > 0 ? username : mobile),
                Password = Store.HashPassword(password)
            };
            s.Users[user.Id] = user;
            return s.Profile(user);
        }, anonymous: true);

        api.On("POST", "/auth/login", c =>
        {
            var user = s.FindAccount(c.Str("username", "account", "mobile"));
            if (user is null || user.Password != Store.HashPassword(c.Str("password"))) throw new ApiError("账号或密码错误");
            if (user.Status != 1) throw new ApiError("账号不可用");
            return new { token = s.IssueToken(user, c), user = s.Profile(user) };
        }, anonymous: true);

        api.On("POST", "/auth/password/forgot", c =>
        {
            var mobile = c.Str("mobile").Trim();
            var user = s.Users.Values.FirstOrDefault(u => u.Mobile == mobile) ?? throw new ApiError("该手机号未注册");
            s.CheckSms(mobile, "forgot_login_password", c.Str("code", "sms_code"));
            var password = c.Str("new_password", "password");
            if (password.Length < 6) throw new ApiError("密码至少 6 位");
            user.Password = Store.HashPassword(password);
            KickAll(s, user.Id, null);
            return new { };
        }, anonymous: true);

        api.On("POST", "/auth/qr-login/create", c =>
        {
            var qr = new QrTicket { Ticket = Store.Secret(), Secret = Store.Secret(), ExpiresAt = Store.Now() + 120, Device = Store.DeviceOf(c) };
            s.QrTickets[qr.Ticket] = qr;
            return new { ticket = qr.Ticket, receipt_secret = qr.Secret, qr_content = "impc://qr-login?ticket=" + qr.Ticket, expires_at = Store.Iso(qr.ExpiresAt), poll_interval_ms = 1000 };
        }, anonymous: true);

        api.On("POST", "/auth/qr-login/poll", c =>
        {
            var qr = Ticket(s, c);
            if (qr.Status is "pending" or "scanned" && qr.ExpiresAt < Store.Now()) qr.Status = "expired";
            object? login = null;
            if (qr.Status == "confirmed")
            {
                var user = s.RequireUser(qr.UserId);
                qr.Token = qr.Token.Length > 0 ? qr.Token : s.IssueToken(user, qr.Device);
                login = new { token = qr.Token, user = s.Profile(user) };
                qr.Status = "consumed";
                return new { status = "confirmed", expires_at = Store.Iso(qr.ExpiresAt), login };
            }
            return new { status = qr.Status == "consumed" ? "expired" : qr.Status, expires_at = Store.Iso(qr.ExpiresAt), login };
        }, anonymous: true);

        api.On("POST", "/auth/qr-login/cancel", c =>
        {
            var qr = Ticket(s, c);
            if (qr.Status is "pending" or "scanned") qr.Status = "cancelled";
            return new { status = qr.Status };
        }, anonymous: true);

        api.On("POST", "/auth/logout", c =>
        {
            s.Tokens.Remove(c.Token);
            return new { };
        });
        // Support debug: a staff member's token plus a one-time ticket (issued only by Store.IssueDebugTicket) signs in as the ticket's user.
        api.On("POST", "/auth/debug-login/activate", c =>
        {
            if (!s.DebugTickets.Remove(c.Str("ticket"), out var issued) || issued.ExpiresAt < Store.Now()) throw new ApiError("调试二维码或一次性调试码无效");
            var user = s.RequireUser(issued.UserId);
            var token = s.IssueToken(user, c);
            s.DebugTokens.Add(token);
            return new
            {
                token, expires_at = Store.Iso(Store.Now() + 3600), user = s.Profile(user), debug_session_id = s.NextId().ToString(),
                actor_user_id = c.Me.Id.ToString(), admin_username = c.Me.Username, watermark = "调试模式 · " + c.Me.Username
            };
        });
        api.On("POST", "/auth/debug-login/end", c =>
        {
            if (!s.DebugTokens.Remove(c.Token)) throw new ApiError("当前不在调试模式");
            s.Tokens.Remove(c.Token);
            return new { };
        });

        api.On("GET", "/auth/devices", c => Api.Page(c, s.Tokens.Values.Where(d => d.UserId == c.Me.Id).OrderByDescending(d => d.LastActive).Select(d => new
        {
            device_id = d.DeviceId, device_type = d.DeviceType, platform = d.Platform, device_name = d.DeviceName, device_model = d.DeviceName,
            login_region = "本机", app_version = d.AppVersion, os_version = d.OsVersion, is_current = d.Token == c.Token,
            last_online_at = Store.Iso(d.LastActive), last_active_at = Store.Iso(d.LastActive), created_at = Store.Iso(d.CreatedAt),
            updated_at = Store.Iso(d.LastActive), token_version = 1
        })));
        api.On("DELETE", "/auth/devices/others", c =>
        {
            var others = s.Tokens.Values.Where(d => d.UserId == c.Me.Id && d.Token != c.Token).ToList();
            KickAll(s, c.Me.Id, c.Token, "device_terminated", "该设备已被下线");
            return new { terminated_count = others.Count };
        });
        api.On("POST", "/auth/devices/cleanup-old", c =>
        {
            var keep = c.Me.KeepDays > 0 ? c.Me.KeepDays : 30;
            var old = s.Tokens.Values.Where(d => d.UserId == c.Me.Id && d.Token != c.Token && d.LastActive < Store.Now() - keep * 86400L).ToList();
            foreach (var d in old) s.Tokens.Remove(d.Token);
            return new { keep_days = keep, terminated_count = old.Count, terminated_device_ids = old.Select(d => d.DeviceId).ToList() };
        });
        api.On("GET", "/auth/devices/auto-terminate-setting", c => new { keep_days = c.Me.KeepDays });
        api.On("PUT", "/auth/devices/auto-terminate-setting", c =>
        {
            c.Me.KeepDays = Math.Max(0, c.Int("keepDays", "keep_days"));
            return new { keep_days = c.Me.KeepDays };
        });

        api.On("GET", "/users/me", c => s.Profile(c.Me));
        api.On("PUT", "/users/profile", c =>
        {
            var u = c.Me;
            if (c.Node("nickname") is not null) u.Nickname = c.Str("nickname").Trim() is { Length: > 0 } n ? n : u.Nickname;
            if (c.Node("bio") is not null) u.Bio = c.Str("bio");
            if (c.Node("gender") is not null) u.Gender = c.Int("gender");
            if (c.Node("avatar") is not null) u.Avatar = c.Str("avatar");
            u.RequireVerify = c.Bool("add_friend_requires_verification") ?? u.RequireVerify;
            u.AllowSearch = c.Bool("allow_search_by_others") ?? u.AllowSearch;
            u.AllowQr = c.Bool("allow_add_by_qr_code") ?? u.AllowQr;
            u.AllowById = c.Bool("allow_add_by_user_id") ?? u.AllowById;
            u.AllowByUsername = c.Bool("allow_add_by_username") ?? u.AllowByUsername;
            s.ListChanged("friends", s.FriendIds(u.Id).ToArray());
            return s.Profile(u);
        });
        api.On("PUT", "/users/password", c =>
        {
            if (c.Me.Password != Store.HashPassword(c.Str("old_password"))) throw new ApiError("原密码错误");
            var password = c.Str("new_password");
            if (password.Length < 6) throw new ApiError("密码至少 6 位");
            c.Me.Password = Store.HashPassword(password);
            KickAll(s, c.Me.Id, null);
            return new { };
        });
        api.On("POST", "/users/avatar", c =>
        {
            c.Me.Avatar = StaticFiles.Save(s, c, "avatars").Path;
            s.ListChanged("friends", s.FriendIds(c.Me.Id).ToArray());
            return s.Profile(c.Me);
        });
    }

    private static QrTicket Ticket(Store s, Call c)
    {
        var qr = s.QrTickets.GetValueOrDefault(c.Str("ticket"));
        if (qr is null || qr.Secret != c.Str("receipt_secret")) throw new ApiError("二维码已失效");
        return qr;
    }

    /// <summary>Ends every other session of the user and tells their connections why.</summary>
    private static void KickAll(Store s, long userId, string? keepToken,
        string reason = "password_changed", string message = "登录密码已修改，请重新登录")
    {
        foreach (var device in s.Tokens.Values.Where(d => d.UserId == userId && d.Token != keepToken).ToList())
        {
            s.Tokens.Remove(device.Token);
            s.Hub.Kick(device.Token, reason, message);
        }
    }
}
