; LanvedorStartcode – der Startcode des MBR (Sektor 0), den Engine.StickMbr schreibt.
; Er verschiebt sich nach 0000:0600, sucht in der Partitionstabelle den aktiven
; Eintrag, lädt dessen ersten Sektor nach 0000:7C00 (INT 13h mit Erweiterungen,
; sonst über CHS) und springt mit DL = Laufwerk und DS:SI = Tabelleneintrag hinein.
; Höchstens 440 Bytes: ab 440 stehen die Datenträgersignatur und die Tabelle.
; Übersetzen: nasm -f bin -o LanvedorStartcode.bin LanvedorStartcode.asm
; Die Bytes stehen in Engine.Startcode.cs (LanvedorStartcode).

bits 16
org 0x0600

TABELLE equ 0x0600 + 446

start:
        cli
        xor     ax, ax
        mov     ss, ax
        mov     sp, 0x7C00
        mov     ds, ax
        mov     es, ax
        sti
        cld
        mov     si, 0x7C00              ; sich selbst nach 0000:0600 verschieben,
        mov     di, 0x0600              ; damit 7C00 für den Startsektor frei wird
        mov     cx, 256
        rep     movsw
        jmp     0x0000:weiter

weiter:
        mov     [laufwerk], dl
        mov     bp, TABELLE             ; den aktiven Eintrag suchen
        mov     cx, 4
.suche:
        test    byte [bp], 0x80
        jnz     gefunden
        add     bp, 16
        loop    .suche
        mov     si, t_keine
        jmp     fehler

gefunden:
        mov     di, 3                   ; drei Versuche
.versuch:
        mov     ah, 0x41                ; gibt es die Erweiterungen (LBA)?
        mov     bx, 0x55AA
        mov     dl, [laufwerk]
        int     0x13
        jc      .chs
        cmp     bx, 0xAA55
        jne     .chs
        test    cl, 1
        jz      .chs
        mov     eax, [bp + 8]           ; LBA des Startsektors
        mov     [dap_lba], eax
        mov     si, dap
        mov     ah, 0x42
        mov     dl, [laufwerk]
        int     0x13
        jnc     geladen
.chs:
        mov     dh, [bp + 1]            ; Kopf
        mov     cx, [bp + 2]            ; Sektor und Zylinder
        mov     bx, 0x7C00
        mov     ax, 0x0201
        mov     dl, [laufwerk]
        int     0x13
        jnc     geladen
        xor     ax, ax                  ; Laufwerk zurücksetzen, nochmal
        mov     dl, [laufwerk]
        int     0x13
        dec     di
        jnz     .versuch
        mov     si, t_lesen
        jmp     fehler

geladen:
        cmp     word [0x7DFE], 0xAA55
        mov     si, t_start
        jne     fehler
        mov     si, bp                  ; DS:SI zeigt auf den Eintrag
        mov     dl, [laufwerk]
        jmp     0x0000:0x7C00

fehler:                                 ; Meldung ausgeben und anhalten
        lodsb
        test    al, al
        jz      .halt
        mov     ah, 0x0E
        mov     bx, 0x0007
        int     0x10
        jmp     fehler
.halt:
        cli
        hlt
        jmp     .halt

dap:    db      0x10, 0                 ; Paket für INT 13h AH=42h
        dw      1                       ; ein Sektor
        dw      0x7C00, 0x0000          ; nach 0000:7C00
dap_lba: dd     0, 0

laufwerk: db    0x80
t_keine: db     "Keine aktive Partition.", 13, 10, 0
t_lesen: db     "Fehler beim Lesen der Platte.", 13, 10, 0
t_start: db     "Kein Startsektor auf der aktiven Partition.", 13, 10, 0

%if ($ - $$) > 440
%error "Startcode zu lang"
%endif
