/*
 * Softphone contract with a settable user, async Init, call and readiness checks, and Dispose.
 */
using System.Threading.Tasks;
using ai_phone_service;

public interface ISoftphoneProgram
{
    public User user { get; set; }

    public Task Init();

    public bool IsCallActive();

    public bool IsSoftphoneReady();

    public void Dispose();
}
