# Stand-ins for the outside hosts (stubs/LPGuardians.Stubs), for local runs and tests. SOURCE it (bash):
#   . stubs/start.sh
# It builds the stand-in and starts it in the background on 127.0.0.1 (unless it already answers), waits until it
# answers, trusts its self-signed certificate for Mono, and exports the settings that point the program and the
# tests at it. Stop it with: kill "$(cat "${TMPDIR:-/tmp}/lpguardians-stubs/pid")"
_lpg_stubs_start() {
  local root state i
  root="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
  state="${TMPDIR:-/tmp}/lpguardians-stubs"
  export KRYSTAL_API_KEY=stub-krystal-key KRYSTAL_WALLET_ADDRESS=0xa11ce00000000000000000000000000000000001
  export LP_GUARDIANS_STUB_TELEGRAM_TOKEN=123456:stub-telegram-token LP_GUARDIANS_COMMERCIAL_OFFER_ID=lp-guardians-annual
  export LP_GUARDIANS_KRYSTAL_API_URL=http://127.0.0.1:5180/krystal
  export LP_GUARDIANS_KRYSTAL_SWAP_API_URL=http://127.0.0.1:5180/krystal-swap
  export LP_GUARDIANS_KRAKEN_API_URL=http://127.0.0.1:5180/kraken
  export LP_GUARDIANS_BASE_RPC_URL=http://127.0.0.1:5180/base-rpc
  export LP_GUARDIANS_TELEGRAM_API_URL=http://127.0.0.1:5180/telegram
  export LP_GUARDIANS_COMMERCIAL_API_URL=https://127.0.0.1:5181/
  if ! (exec 3<>/dev/tcp/127.0.0.1/5181) 2>/dev/null; then
    mkdir -p "$state"
    dotnet build "$root/LPGuardians.Stubs" -c Release -o "$state/bin" --nologo >"$state/build.log" 2>&1 \
      || { cat "$state/build.log"; return 1; }
    (cd "$state" || exit 1; nohup dotnet bin/LPGuardians.Stubs.dll --DataDir="$root/data" --KrystalApiKey="$KRYSTAL_API_KEY" \
      --TelegramToken="$LP_GUARDIANS_STUB_TELEGRAM_TOKEN" --CertPemFile="$state/cert.pem" >"$state/stubs.log" 2>&1 &
      echo $! >"$state/pid")
    for i in $(seq 120); do
      (exec 3<>/dev/tcp/127.0.0.1/5181) 2>/dev/null && break
      [ "$i" = 120 ] && { echo "stand-in did not answer; log: $state/stubs.log" >&2; cat "$state/stubs.log" >&2; return 1; }
      sleep 0.5
    done
  fi
  # Mono (the net48 tests and the program) trusts the stand-in's certificate once it is in the user's store.
  if command -v cert-sync >/dev/null; then cert-sync --user "$state/cert.pem" >"$state/cert-sync.log" 2>&1 || return 1; fi
}
_lpg_stubs_start
