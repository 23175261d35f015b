/*
 * Builds the display model for the installation's registration panel from the service's last
 * access-check outcome and an access decision. Create first turns the decision status into a state
 * code using that outcome and the local notice and registration flags. It then picks the heading,
 * guidance, detail, tone and action label from the code. The record keeps source texts, and its
 * computed properties translate them each time they are read.
 */
using System;
using System.Windows;
using PelbeTor.DesktopServices;
using static PelbeTor.Core.UiText;

namespace PelbeTor.DesktopUi;

public sealed record RegistrationPresentation(
    string StateCode,
    string Tone,
    string HeadingSource,
    string GuidanceSource,
    string ActionSource,
    string Detail = "")
{
    public string Heading => T(HeadingSource);
    public string Guidance => TranslateDisplay(GuidanceSource);
    public string ActionLabel => T(ActionSource);
    public static RegistrationPresentation Create(InstallationService service, AccessDecision decision)
    {
        // The offline flag does three things: it turns "unregistered" into "unconfirmed", changes
        // the "active" heading, and adds a note to "pending" guidance.
        var offline = service.LastAccessCheckOutcome == AccessCheckOutcome.Offline;
        var state = decision.Status;
        // This check runs before the notice/offline check, so rejected credentials still give
        // "credentials" when the notice was accepted or the service is offline.
        if (state == "unregistered" && service.LastAccessCheckOutcome == AccessCheckOutcome.RejectedCredentials)
            state = "credentials";
        // Here "unregistered" survives only when the notice is not accepted and the check was not
        // offline. It then falls to the default request text, with tone "info".
        if (state == "unregistered" && (service.State.NoticeAccepted || offline)) state = "unconfirmed";
        // An unverifiable response downgrades only the positive states. For example, status
        // "active" with InvalidResponse becomes "check-unconfirmed", which gets the "warning"
        // tone.
        if (service.LastAccessCheckOutcome == AccessCheckOutcome.InvalidResponse
            && state is "active" or "pending" or "automatic")
            state = "check-unconfirmed";
        // Any state code not listed here, including "unregistered", falls to the default
        // request-access texts.
        var (heading, guidance) = state switch
        {
            "check-unconfirmed" => (
                "Comprobación no confirmada",
                "La respuesta no se ha podido verificar. El estado firmado anterior se conserva, pero esta comprobación no confirma aprobación ni renovación. Revise la conexión y contacte con soporte si persiste."),
            "automatic" => ("Uso automático habilitado",
                "Puede continuar sin solicitar permiso de uso. La política se revisa periódicamente; en copias registradas, un bloqueo individual sigue teniendo prioridad. El aviso de registro no se acepta automáticamente."),
            "pending" => ("Solicitud enviada · pendiente de aprobación",
                "El administrador debe aprobar este ID en la web. No necesita volver a registrarse ni reinstalar. Pulse «Comprobar aprobación» para consultar el estado; sólo podrá continuar cuando esté autorizada."),
            "active" => (offline ? "Autorización vigente sin conexión" : "Instalación autorizada",
                "Puede continuar en la aplicación. El acceso sin conexión sólo dura hasta la fecha indicada; sus archivos y resultados permanecen intactos."),
            "blocked" => ("Acceso bloqueado",
                "El motivo del administrador se conserva tal como se recibió. Contacte con soporte e indique este ID. No borre la identidad ni reinstale para intentar evitar el bloqueo; sus archivos permanecen intactos."),
            "credentials" => ("No se ha podido validar esta instalación",
                "El servicio no ha validado las credenciales de esta copia. Contacte con soporte e indique este ID; no borre su identidad ni cree otra instalación. Comprobar de nuevo no concede acceso por sí mismo."),
            "expired" or "invalid" or "clock" => (state == "expired" ? "Autorización caducada" : state == "clock" ? "Revise el reloj para comprobar el acceso" : "Autorización no verificable",
                "Compruebe la autorización con conexión a internet. Si el problema persiste, contacte con soporte e indique este ID. No borre la identidad; sus archivos permanecen intactos."),
            "unconfirmed" => ("No se ha confirmado la solicitud",
                service.State.Registered
                    ? "Existe un registro local, pero no una autorización verificable. Compruebe el acceso en línea o contacte con soporte con este ID; no cree otra instalación."
                    : "No se ha confirmado el envío. Revise la conexión y pulse «Reintentar solicitud de autorización»; se conserva el mismo ID. Este aviso no significa que la solicitud haya sido recibida."),
            _ => ("Solicite acceso para esta instalación",
                "Lea el aviso de registro en Esta instalación, marque la casilla y pulse «Enviar solicitud de autorización». La web puede permitir el uso automático; en modo controlado, el administrador debe aprobar este ID.")
        };
        // This is added only when offline with a pending state; offline "active" changes the
        // heading instead.
        if (offline && state == "pending")
            guidance += "\nNo se ha podido actualizar el estado. Se muestra la última solicitud recibida y firmada; todavía no consta aprobación.";
        // For "blocked" messages starting with the exact prefix, only the prefix is translated and
        // the administrator's remainder is appended unchanged. For "active" with an expiry, the
        // time is shown in local time with the "g" format. All other cases translate the whole
        // message.
        var detail = state == "credentials" ? service.LastConnectionMessage
            : state == "blocked" && decision.Message.StartsWith("Copia bloqueada. ", StringComparison.Ordinal)
                ? T("Copia bloqueada.") + " " + decision.Message["Copia bloqueada. ".Length..]
            : state == "active" && decision.ExpiresAt is { } until
                ? F($"Instalación autorizada. Hasta {until.ToLocalTime().ToString("g", Culture)} sin conexión.")
                : TranslateDisplay(decision.Message);
        // "expired", "clock", "pending", "unconfirmed" and "check-unconfirmed" all fall through to
        // "warning".
        var tone = state is "active" or "automatic" ? "success"
            : state is "blocked" or "credentials" or "invalid" ? "error"
            : state == "unregistered" ? "info" : "warning";
        // The label reads the raw decision status, not the normalized state. So a pending decision
        // downgraded to "check-unconfirmed" still offers "Comprobar aprobación".
        var label = decision.Status == "pending" ? "Comprobar aprobación"
            : service.State.Registered ? "Comprobar autorización"
            : service.State.NoticeAccepted ? "Reintentar solicitud de autorización" : "Enviar solicitud de autorización";
        return new RegistrationPresentation(state, tone, heading, guidance, label, detail);
    }
}
