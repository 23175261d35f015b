;; Stand-in for ca65 (the cc65 assembler built for WASI). NOT the real assembler: written for this
;; repository so that DischBuildService's ASM build runs to its end under Wasmtime. Invoked as
;; `ca65 bank_XX.asm` with the staging directory preopened as ".", it copies bank_XX.asm into
;; bank_XX.o (the "object" the ld65 stand-in takes). A missing source file is reported on stderr
;; with exit code 1. A real cc65 build for WASI can take its place under the same resource name.
;; Build: wat2wasm ca65.wat -o ca65.wasm
(module
  (import "wasi_snapshot_preview1" "args_sizes_get" (func $args_sizes_get (param i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "args_get" (func $args_get (param i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "path_open" (func $path_open (param i32 i32 i32 i32 i32 i64 i64 i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "fd_read" (func $fd_read (param i32 i32 i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "fd_write" (func $fd_write (param i32 i32 i32 i32) (result i32)))
  (import "wasi_snapshot_preview1" "fd_close" (func $fd_close (param i32) (result i32)))
  (import "wasi_snapshot_preview1" "proc_exit" (func $proc_exit (param i32)))
  (memory (export "memory") 2)

  ;; Scratch: 0 argc, 4 argv buffer size, 8 byte count, 12 opened fd, 16 iovec (ptr, len).
  ;; 1024 argv pointers, 2048 argv strings, 8192 output name, 65536 copy buffer (64 KiB).
  (data (i32.const 512) "ca65: cannot open ")
  (data (i32.const 560) "ca65: usage: ca65 file.asm\n")

  (func $strlen (param $p i32) (result i32)
    (local $n i32)
    (block $done
      (loop $next
        (br_if $done (i32.eqz (i32.load8_u (i32.add (local.get $p) (local.get $n)))))
        (local.set $n (i32.add (local.get $n) (i32.const 1)))
        (br $next)))
    (local.get $n))

  (func $write (param $fd i32) (param $ptr i32) (param $len i32)
    (i32.store (i32.const 16) (local.get $ptr))
    (i32.store (i32.const 20) (local.get $len))
    (drop (call $fd_write (local.get $fd) (i32.const 16) (i32.const 1) (i32.const 8))))

  (func $fail_open (param $name i32) (param $len i32)
    (call $write (i32.const 2) (i32.const 512) (i32.const 18))
    (call $write (i32.const 2) (local.get $name) (local.get $len))
    (i32.store8 (i32.const 600) (i32.const 10))
    (call $write (i32.const 2) (i32.const 600) (i32.const 1))
    (call $proc_exit (i32.const 1)))

  ;; Opens name/len in the preopened directory (fd 3); returns the new fd or -1.
  (func $open (param $name i32) (param $len i32) (param $oflags i32) (result i32)
    (if (result i32)
      (call $path_open (i32.const 3) (i32.const 1) (local.get $name) (local.get $len) (local.get $oflags)
        (i64.const 0x1FFFFFFF) (i64.const 0x1FFFFFFF) (i32.const 0) (i32.const 12))
      (then (i32.const -1))
      (else (i32.load (i32.const 12)))))

  (func (export "_start")
    (local $src i32) (local $len i32) (local $in i32) (local $out i32) (local $n i32)
    (drop (call $args_sizes_get (i32.const 0) (i32.const 4)))
    (if (i32.lt_u (i32.load (i32.const 0)) (i32.const 2))
      (then
        (call $write (i32.const 2) (i32.const 560) (i32.const 27))
        (call $proc_exit (i32.const 1))))
    (drop (call $args_get (i32.const 1024) (i32.const 2048)))
    (local.set $src (i32.load (i32.const 1028)))
    (local.set $len (call $strlen (local.get $src)))

    (local.set $in (call $open (local.get $src) (local.get $len) (i32.const 0)))
    (if (i32.lt_s (local.get $in) (i32.const 0))
      (then (call $fail_open (local.get $src) (local.get $len))))

    ;; Output name: the source name with its last three characters ("asm") replaced by "o".
    (memory.copy (i32.const 8192) (local.get $src) (i32.sub (local.get $len) (i32.const 3)))
    (i32.store8 (i32.add (i32.const 8189) (local.get $len)) (i32.const 111))
    (local.set $out (call $open (i32.const 8192) (i32.sub (local.get $len) (i32.const 2)) (i32.const 9)))
    (if (i32.lt_s (local.get $out) (i32.const 0))
      (then (call $fail_open (i32.const 8192) (i32.sub (local.get $len) (i32.const 2)))))

    (block $eof
      (loop $copy
        (i32.store (i32.const 16) (i32.const 65536))
        (i32.store (i32.const 20) (i32.const 65536))
        (drop (call $fd_read (local.get $in) (i32.const 16) (i32.const 1) (i32.const 8)))
        (local.set $n (i32.load (i32.const 8)))
        (br_if $eof (i32.eqz (local.get $n)))
        (call $write (local.get $out) (i32.const 65536) (local.get $n))
        (br $copy)))
    (drop (call $fd_close (local.get $in)))
    (drop (call $fd_close (local.get $out))))
)
